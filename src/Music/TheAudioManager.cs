/*
 * Owns a fixed pool of 64 sound sources, created once the sound engine is initialised, and hands
 * the first idle one to each play request. PlayNote and PlayTrigger share FindSource, so a request
 * made while all 64 are playing gets null back; PlayTrigger logs this, PlayNote does not. Callers
 * never release sources: a source becomes reusable once it stops playing. Reset disposes the pool
 * and builds a new one, so sources returned by earlier play calls are then disposed.
 */
using SoundEnginePSM;
using UnityShim;

public class TheAudioManager
{
    public const int MAX_SOUNDS = 64;

    public SoundEnginePSM.SoundSource[] m_audioSources = null;

    private static TheAudioManager s_instance = null;
    public static TheAudioManager instance
    {
        get
        {
            // Double-checked locking: the outer test skips the lock once created, and the inner
            // test stops two threads from both constructing and initialising the engine.
            if (s_instance == null) {
                lock (typeof(TheAudioManager)) {
                    if (s_instance == null) {
                        s_instance = new TheAudioManager();
                    }
                }
            }
            return s_instance;
        }
    }

    public float SOURCE_RADIUS = 0.3f;
    public float SOUNDBLASTER_DRIVER_DECIBEL_CONVERSION = 0.2f;

    public float m_volumePower = 1;
    public float m_channelVolumePower = 0.28f;
    public float m_velocityVolumePower = 0.7f;

    public bool m_debug = false;

    /// <summary>
    /// Counted by scanning every source on each read.
    /// </summary>
    public int Active { get { return CountActive(); } }
    public bool DebugSpam { get { return m_debug; } set { m_debug = value; } }

    private TheAudioManager()
    {
        SoundEnginePSM.TheSoundManager.Init();
        Reset();
    }

    ~TheAudioManager()
    {
        s_instance = null;
    }

    /// <summary>
    /// Reset this instance.  This is not thread safe
    /// </summary>
    public void Reset()
    {
        // Null on the first call from the constructor; later calls dispose each old source before
        // replacing the array.
        if (m_audioSources != null) {
            foreach (SoundEnginePSM.SoundSource source in m_audioSources) {
                if (source != null)
                    source.Dispose();
            }
        }
        m_audioSources = new SoundEnginePSM.SoundSource[MAX_SOUNDS];

        for (int i = 0; i < MAX_SOUNDS; i++) {
            m_audioSources[i] = new SoundEnginePSM.SoundSource();
        }
    }

    /// <summary>
    /// Plays the note.
    /// Do not stop playing the playing note by triggering the sound source,
    /// instead set the volume to 0.
    /// </summary>
    /// <param name='clip'>
    /// Clip.
    /// </param>
    /// <param name='pitch'>
    /// Pitch.
    /// </param>
    /// <param name='volume'>
    /// Volume.
    /// </param>
    /// <param name='pan'>
    /// Pan.
    /// </param>
    /// <param name='needLoop'>
    /// Need loop.
    /// </param>
    public SoundEnginePSM.SoundSource PlayNote(SoundEnginePSM.SoundClip clip, float pitch, float volume, float pan, bool needLoop)
    {
        SoundEnginePSM.SoundSource rc = null;

        // -1 means every source is busy; nothing plays and null is returned.
        int freeSourceIndex = FindSource();
        if (freeSourceIndex >= 0) {
            if (instance.DebugSpam == true) {
                Debug.Log("TheAudioManager.PlayNote: " + clip.name + " Pitch: " + pitch + " Volume: " + volume + " Pan: " + pan);
            }
            rc = m_audioSources[freeSourceIndex];
            rc.clip = clip;
            rc.loop = needLoop;
            rc.pitch = pitch;
            rc.volume = Mathf.Clamp01(volume);
            // Mono clips keep a pan clamped to -1..1; clips with more channels play centred, e.g.
            // pan -0.4 on a stereo clip becomes 0.
            pan = clip.channels == 1 ? Mathf.Clamp(pan, -1.0f, 1.0f) : 0;
            rc.pan = pan;
            rc.Play();
        }
        return rc;
    }

    /// <summary>
    /// Plays the trigger.
    /// </summary>
    /// <returns>
    /// The trigger.
    /// </returns>
    /// <param name='trigger'>
    /// Trigger.
    /// </param>
    public SoundEnginePSM.SoundSource PlayTrigger(SoundTrigger trigger)
    {
        SoundEnginePSM.SoundSource rc = null;

        int freeSourceIndex = FindSource();
        if (freeSourceIndex >= 0) {
            if (instance.DebugSpam == true) {
                Debug.Log("TheAudioManager.PlayTrigger: " + trigger.clip.name);
            }
            rc = m_audioSources[freeSourceIndex];
            trigger.AssignToSource(rc);
            rc.Play();
        }
        else {
            Debug.Log("AudioManager: Unable to find source");
        }
        return rc;
    }

    public void AllNotesOff()
    {
        if (m_audioSources != null) {
            foreach (SoundEnginePSM.SoundSource source in m_audioSources) {
                // Only playing sources are stopped; the pool itself is kept.
                if (source.isPlaying) {
                    source.Stop();
                }
            }
        }
    }

    public void OnUpdate()
    {
    }

    private int FindSource()
    {
        int index = -1;
        // Linear scan from index 0, so the lowest idle index is always chosen first.
        for (int i = 0; i < m_audioSources.Length; ++i) {
            SoundEnginePSM.SoundSource source = m_audioSources[i];
            if (!source.isPlaying) {
                index = i;
                break;
            }
        }
        return index;
    }

    private int CountActive()
    {
        int count = 0;
        foreach (SoundEnginePSM.SoundSource source in m_audioSources) {
            if (source.isPlaying) {
                count++;
            }
        }
        return count;
    }
}
