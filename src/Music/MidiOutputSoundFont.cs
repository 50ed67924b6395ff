using System;

/// <summary>
/// Evaluates ChannelMessages read by an input device and translates into the actual device.
/// In this case, a soundfont DB
/// </summary>
internal class MidiOutputSoundFont : MidiOutputDevice
{
    private SoundFont m_sf;

    public MidiOutputSoundFont(SoundFont sf)
    {
        m_sf = sf;
    }

    protected override void OnStopNote(object notes)
    {
        // Every tracked object must be an AudioSources; anything else throws.
        AudioSources sw = notes as AudioSources;
        if (sw == null)
        {
            throw new InvalidOperationException("MidiOutputDevice did not pass back AudioSources");
        }
        // Stops the looping instead of cutting the sound off, so the sample can finish on its own.
        sw.StopLooping();
    }

    /// <summary>
    /// Plays a note, and returns the object that represents the playback.
    /// </summary>
    /// <param name="patch"></param>
    /// <param name="noteNumber"></param>
    /// <param name="noteVelocity"></param>
    /// <param name="volume"></param>
    /// <param name="pan"></param>
    /// <param name="isPercussion"></param>
    /// <returns>An object that will get passed back in on StopNote</returns>
    protected override object OnPlayNote(PresetID patch, MidiNote noteNumber, int noteVelocity, 
                                            float volume, float pan, bool isPercussion)
    {
        AudioSources sw = new AudioSources();
        // sw.Play is handed over as the callback that starts each sample the sound font picks for
        // this note.
        m_sf.PlayNote(patch,
                      noteNumber,
                      noteVelocity,
                      volume,
                      pan,
                      sw.Play);
        if (isPercussion)
        {
            // We got, the note off messages very close
            // together, so we don't want a note to loop
            sw = null;
        }
        return sw;
    }
}
