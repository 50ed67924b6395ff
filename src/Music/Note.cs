/*
 * Holds one note's position and length in MIDI ticks within its bar, plus its note number,
 * velocity and originating sequencer event; the copy constructor lets subclasses build on an
 * existing note.
 */
using System;
using UnityShim;
using MidiEvent = Sanford.Multimedia.Midi.MidiEvent;

/// <summary>
/// Contains note generic betseen compositions
/// </summary>
public class Note {
    int m_barOffset;
    int m_barLength;
    MidiNote m_noteNumber;
    int m_tickDuration;
    byte m_velocity;
    MidiEvent m_sequencerEvent;

    public Note(int barOffset, int barLenth, MidiNote midiNote, MidiEvent sequencerEvent, int tickDuration, int velocity) {
        m_barOffset = barOffset;
        m_barLength = barLenth;
        m_noteNumber = midiNote;
        m_tickDuration = tickDuration;
        m_sequencerEvent = sequencerEvent;
        // Capped at 127 to stay in MIDI range, e.g. 200 becomes 127.
        m_velocity = (byte)Math.Min(127, velocity);
    }

    /// <summary>
    /// Constructor helper, building notes from notes.
    /// </summary>
    /// <param name="other"></param>
    public Note(Note other) {
        m_barOffset = other.m_barOffset;
        m_barLength = other.m_barLength;
        m_noteNumber = other.m_noteNumber;
        m_tickDuration = other.m_tickDuration;
        m_sequencerEvent = other.m_sequencerEvent;
        m_velocity = other.m_velocity;
    }

    public MidiNote MidiNote {
        get { return m_noteNumber; }
    }

    /// <summary>
    /// offset from the beginning of the bar
    /// </summary>
    public float BarDelta {
        // Offset 480 in a 1920-tick bar gives 0.25; a zero BarLength yields infinity or NaN rather
        // than throwing.
        get { return ((float)m_barOffset) / ((float)m_barLength); }
    }

    /// <summary>
    /// Tick offset from the bar start, compared against the playback window in
    /// DirectBar.FireEvents.
    /// </summary>
    public int BarOffset {
        get { return m_barOffset; }
    }
    public int BarLength {
        get { return m_barLength; }
    }
    public MidiEvent MidiEvent {
        get { return m_sequencerEvent; }
    }
    public byte Velocity {
        get { return m_velocity; }
    }
    /// <summary>
    /// Length in ticks; DirectBar subtracts the ticks already elapsed from it.
    /// </summary>
    public int Duration {
        get { return m_tickDuration; }
    }
}
