/// <summary>
/// Keeps a single front-end music track and switches it on request. SetMusic compares the requested
/// MIDI and sound font resources by reference with those it holds. The same pair only restarts
/// playback if it has stopped, while a new pair first tears the old one down through end_music,
/// then activates the new resources and builds a Music of four bars and four rows. Each start
/// applies background muting for the completed level, then gameplay muting, and clears
/// ignoreNextStop, so a skipped Stop lasts only until the next start.
/// </summary>
public class FrontEndMusic
{
    private const int FRONT_END_NUM_BARS = 4;
    private const int FRONT_END_NUM_ROWS = 4;

    private Music m_music = null;
    private MidiResource m_midiResource = null;
    private SoundFontResource m_sfResource = null;

    public static readonly FrontEndMusic instance = new FrontEndMusic();

    /// <summary>
    /// Starts true, so the rows are muted on the first start unless a caller clears it beforehand.
    /// </summary>
    private bool m_gameplayMuted = true;

    private bool m_ignoreNextStop;

    private FrontEndMusic()
    {
    }

    public Music music
    {
        get { return m_music; }
    }

    public bool gameplayMuted
    {
        get { return m_gameplayMuted; }
        set
        {
            // Kept even with no music loaded, so the next start applies it.
            m_gameplayMuted = value;
            if (m_music != null) {
                set_gameplay_muting();
            }
        }
    }

    public bool ignoreNextStop
    {
        get { return m_ignoreNextStop; }
        set { m_ignoreNextStop = value; }
    }

    public bool playing
    {
        get { return m_music != null && m_music.Playing; }
    }

    public void Term()
    {
        if (m_music != null) {
            end_music();
        }
    }

    public void Stop()
    {
        if ((m_music != null) && (m_music.Playing == true) && (!ignoreNextStop)) {
            m_music.Stop();
        }
    }

    public void SetMusic(MidiResource midi, SoundFontResource soundFont, int completedLevel)
    {
        if (midi != null && soundFont != null) {
            // Is there existing music playing right now
            if (m_music != null) {
                if (midi == m_midiResource && soundFont == m_sfResource) {
                    // This is already playing, file is the same, no need to restart
                    if (m_music.Playing == false) {
                        start_music(completedLevel);
                    }
                    return;
                }
                else {
                    // This is a different track, stop the old and load the new
                    end_music();
                }
            }

            // setup resources & music
            m_midiResource = midi;
            m_sfResource = soundFont;
            m_midiResource.Activate();
            m_sfResource.Activate();

            m_music = new Music(midi.midi, soundFont.soundFont, 0, FRONT_END_NUM_BARS, FRONT_END_NUM_ROWS, false);
            m_music.PersistResources();
            start_music(completedLevel);
        }
        else {
            // Null resources stop the current track (unless ignoreNextStop is set) but keep it
            // loaded, so a later call with the same pair resumes it.
            if (m_music != null) {
                Stop();
            }
        }
    }

    private void start_music(int completedLevel)
    {
        // A negative completedLevel leaves newly loaded music silent.
        if (m_music != null && completedLevel >= 0) {
            m_music.SetBackgroundMuting(completedLevel);
            set_gameplay_muting();
            m_music.Play(-1);
            ignoreNextStop = false;
        }
    }

    private void end_music()
    {
        // Stops before releasing samples and resources; nulling the references makes the next
        // SetMusic load afresh.
        m_music.Stop();
        m_music.DeActivateSamples();
        m_midiResource.Deactivate();
        m_sfResource.Deactivate();
        m_music.Term();
        m_music = null;
        m_midiResource = null;
        m_sfResource = null;
    }

    private void set_gameplay_muting()
    {
        // Mutes or unmutes tracks 0 to 3 of the current composition.
        for (int i = 0; i < FRONT_END_NUM_ROWS; i++) {
            m_music.CurrentComposition.MuteTrack(i, gameplayMuted);
        }
    }
}
