/*
 * A bar whose notes carry ready-made sound triggers, with room for alternative note sets, one per
 * remix channel. FireEvents is called repeatedly with a moving tick window. It remembers where the
 * previous window ended, so each call scans on from the last played note, starts the triggers of
 * notes inside the window and hands their sources and remaining duration to a callback. GetNotes
 * chooses the variation, falling back to the regular channel or slot 0.
 */
using System;
using UnityShim;
using SoundEnginePSM;

public class DirectBar : Bar {
    int m_lastOffset;
    int m_lastIndex;
    int m_regularChannel;
    DirectNote[][] m_remixVariations;
    bool m_verbose;

    public bool verbose {
        get { return m_verbose; }
        set { m_verbose = value; }
    }

    /// <summary>
    /// Create a direct bar indicating which channel contains the "standard" notes
    /// </summary>
    /// <param name="notes"></param>
    /// <param name="regularChannel">the channel containing the notes</param>
    /// <param name="remixChannels">how many remixes are supported (likely the number of parts, maybe +1)</param>
    public DirectBar(DirectNote[] notes, int regularChannel, int remixChannels)
        : base(notes) {
        if (notes == null) {
        	throw new ArgumentNullException("Attempting to create a direct bar with no notes");
        }
        m_regularChannel = regularChannel;
        // One slot per remix channel; unfilled slots stay null, and FireEvents then plays nothing
        // for them. An out-of-range regular channel stores the notes in slot 0.
        m_remixVariations = new DirectNote[remixChannels][];
        if (regularChannel >= 0 && regularChannel < remixChannels) {
            m_remixVariations[m_regularChannel] = notes;
        } else {
            m_remixVariations[0] = notes;
        }
        Reset();
    }
    
    /// <summary>
    /// When doing remixes, bar needs collection all of variations sent to it
    /// </summary>
    /// <param name="notes"></param>
    /// <param name="remixChannel"></param>
    public void AddRemixVariation(DirectNote[] notes, int remixChannel) {
        // Throws if remixChannel is outside 0..remixChannels-1; an existing variation is
        // overwritten.
        m_remixVariations[remixChannel] = notes;
    }

   public override void DumpNotes() {
        DirectNote[] notes = GetNotes(-1);
        foreach (DirectNote note in notes) {
            UnityShim.Debug.Log(string.Format("NOTEDUMP: time ({0}) duration ({1}) triggers ({2})", note.BarDelta, ((float) note.Duration) / ((float) note.BarLength), note.triggers.Length));
        }
    }

    internal void Reset() {
        m_lastOffset = 0;
        m_lastIndex = 0;
    }

    internal DirectNote[] GetNotes(int remixVersion) {
        if (remixVersion < 0) {
            if (m_regularChannel >= 0 && m_regularChannel < m_remixVariations.Length) {
                remixVersion = m_regularChannel;
            } else {
                remixVersion = 0;
            }
        } else if (remixVersion >= m_remixVariations.Length) {
            remixVersion = 0;
        }
        return m_remixVariations[remixVersion];
    }

    internal void FireEvents(int barOffset, int barTicks, int stillToTick, DirectComposition.OnPlayed played, int remixVersion) {
        // A window starting before the last one ended means playback wrapped, so scanning must
        // restart from the first note.
        if (barOffset < m_lastOffset) {
            // we looped
            Reset();
        }

        int nextOffset = barOffset + barTicks;
        DirectNote[] notes = GetNotes(remixVersion);
        if (notes == null) {
            return;
        }
        int test = m_lastIndex;
        // Skips notes that start before the window, e.g. after a jump forward.
        for (; test < Length; test++) {
            if (notes[test].BarOffset >= barOffset) {
                break;
            }
        }

        for (; test < Length; ++test) {
            DirectNote note = notes[test];
            // The window is half-open: a note exactly at nextOffset waits for the next call.
            if (note.BarOffset >= nextOffset ) {
                break;
            }

            DirectSource[] sources = new DirectSource[note.triggers.Length];
            for (int i = 0; i < note.triggers.Length; i++) {
                SoundTrigger trigger = note.triggers[i];
                SoundSource source = TheAudioManager.instance.PlayTrigger(trigger);
                sources[i].soundSource = source;
                sources[i].releaseTime = trigger.releaseTime;
            }
            if (verbose) {
                UnityShim.Debug.Log(string.Format("DIRECTBAR: play ({0}), duration ({1})", note.BarDelta, ((float) note.Duration) / ((float) note.BarLength)));
            }
            // Example: window 480..720, note at 600, stillToTick 30 gives alreadyDone 30 + 120 =
            // 150, so a 400-tick note reports 250 ticks left; the result never goes below zero.
            int alreadyDone = stillToTick + (nextOffset - note.BarOffset);
            played(sources, Math.Max(0, note.Duration - alreadyDone));
        }

        // Saved so the next call resumes at the first unplayed note.
        m_lastOffset = nextOffset;
        m_lastIndex = test;
    }
}
