/*
 * Extends a note with the sound triggers a sound font produces for it. The font's play callback is
 * captured into a list instead of sounding, so the triggers can be started later.
 */
using System.Collections.Generic;
using UnityShim;
using SoundEnginePSM;

public class DirectNote : Note {
    SoundTrigger[] m_triggers;

    public SoundTrigger[] triggers {
        get { return m_triggers; }
    }

    public DirectNote(Note plainNote, SoundFont sf, PresetID patch, float volume, float pan)
        : base(plainNote) {
        TriggerBuilder builder = new TriggerBuilder();
        // MIDI volume 0..127 is scaled to 0..1, then raised to a configured power.
        volume = Mathf.Pow(volume / 127f, TheAudioManager.instance.m_channelVolumePower);
        // Pan 64 maps to 0, 127 to 1 and 1 to -1; 0 gives slightly below -1.
        pan = ((int)pan - 64) / 63f;
        sf.PlayNote(patch, plainNote.MidiNote, plainNote.Velocity, volume, pan, builder.Play);
        m_triggers = builder.ToArray();

        if (m_triggers.Length == 0) {
            Debug.LogWarning("DirectNote did not trigger any samples");
        }
    }

    private class TriggerBuilder : List<SoundTrigger> {
        public void Play(SoundClip clip, float pitch, float volume, float pan, bool needLoop, float releaseTime) {
            Add(new SoundTrigger(clip, pitch, volume, pan, needLoop, releaseTime));
        }
    }
}
