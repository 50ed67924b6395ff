/*
 * Builds DirectBars from a source MIDI composition by turning each note into sound-font triggers,
 * using the preset, volume and pan the source has at that note's tick. For a remix, a bar of a
 * gameplay part also gets one variation for each other gameplay part. Each variation is voiced
 * with that other part's preset but keeps the original part's volume and pan. CreateComposition
 * then makes a DirectComposition sized from the builder's bar and loop counts and the source's
 * division and bar count.
 */
using System;
using UnityShim;

internal class DirectCompositionBuilder : CompositionBuilder {
    SoundFont m_soundFont;
    int m_barCount;
    int m_gameplayLoopCount;
    Part[] m_gameplayParts;
    bool m_isRemix;

    public DirectCompositionBuilder(MidiComposition sourceComposition, SoundFont soundFont, int barCount, int gameplayLoopCount, bool isRemix, Part[] gameplayParts)
        : base (sourceComposition)
    {
        m_soundFont = soundFont;
        m_barCount = barCount;
        m_gameplayLoopCount = gameplayLoopCount;
        m_gameplayParts = gameplayParts;
        m_isRemix = isRemix;

        Debug.Log("--- DirectCompositionBuilder:");
        foreach (Part part in gameplayParts) {
            Debug.Log("----- " + part);
        }
    }

    public override Bar GetBar(Part part, int barNo, bool isRemix) {
        Bar sourceBar = sourceComposition.GetBar(part, barNo);
        DirectBar db;
        // The index becomes the bar's regular channel, so variation slots follow the order of
        // m_gameplayParts.
        int gpIdx = find_gamplay_idx(part);
        if (isRemix && gpIdx >= 0) {
            DirectNote[] notes = create_notes(sourceBar, part, part);
            db = new DirectBar(notes, gpIdx, m_gameplayParts.Length);
            for (int i = 0; i < m_gameplayParts.Length; i++) {
                if (i != gpIdx) {
                    // A variation whose preset lookup fails is skipped, leaving that slot null.
                    DirectNote[] smeltedNotes = create_notes(sourceBar, part, m_gameplayParts[i]);
                    if (smeltedNotes != null) {
                        db.AddRemixVariation(smeltedNotes, i);
                    }
                }
            }
        } else {
            DirectNote[] notes = create_notes(sourceBar, part, part);
            // Non-gameplay parts, and any part when not remixing, get a single slot with no
            // regular channel, which resolves to slot 0.
            db = new DirectBar(notes, -1, 1);
        }
        return db;
    }

    int find_gamplay_idx(Part part) {
        int gpIdx = -1;
        for (int i = 0; i < m_gameplayParts.Length; i++) {
            // The first match wins, so a later duplicate in the list is never returned.
            if (m_gameplayParts[i].Equals(part)) {
                gpIdx = i;
                break;
            }
        }
        return gpIdx;
    }

    DirectNote[] create_notes(Bar sourceBar, Part part, Part presetPart) {
        DirectNote[] notes = new DirectNote[sourceBar.Length];
        for (int i = 0; i < sourceBar.Length; i++) {
            int tick = sourceBar[i].MidiEvent.AbsoluteTicks;
            PresetID preset = sourceComposition.GetPreset(presetPart.Track, presetPart.Channel, tick);
            if (preset != null) {
                notes[i] = new DirectNote(sourceBar[i], m_soundFont,
                    preset,
                    sourceComposition.GetVolume(part.Track, part.Channel, tick),
                    sourceComposition.GetPan(part.Track, part.Channel, tick));
            } else {
                Debug.Log(System.String.Format("Unable to get preset for part {0}, at time {1}.  The original composition came from {2}, which was gameplay part {3}.  New part is gameplay {4}",
                    presetPart, tick, part, find_gamplay_idx(part), find_gamplay_idx(presetPart)));
                // One missing preset discards the whole bar; for the regular version this null
                // makes the DirectBar constructor throw.
                return null;
            }
        }
        return notes;
    }

    public override Composition CreateComposition() {
        return new DirectComposition(m_soundFont, sourceComposition.Division, m_barCount, sourceComposition.barCount, m_gameplayLoopCount, m_isRemix);
    }
}
