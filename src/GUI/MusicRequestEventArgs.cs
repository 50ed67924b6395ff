using System;


/// <summary>
/// Event args for the events that the GUIManager screens use to request music.
/// </summary>
public class MusicRequestEventArgs : EventArgs
{
    /// <summary>
    /// The MIDI data and the sound font that together make up the requested music.
    /// </summary>
    public MidiResource midiResource;
    public SoundFontResource soundFontResource;

    public MusicRequestEventArgs(MidiResource midiResource, SoundFontResource sfResource)
    {
        this.midiResource = midiResource;
        this.soundFontResource = sfResource;
    }
}
