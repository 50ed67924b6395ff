/*
 * Holds the settings for one clip playback and copies them onto a sound source. Volume is clamped
 * to 0..1 and pan to -1..1 as they are set, while relative pitch passes through unchanged.
 */
using UnityShim;

public class SoundTrigger
{
    private SoundEnginePSM.SoundClip m_clip = null;
    private bool m_loop = false;
    private float m_relativePitch = 0f;
    private float m_volume = 0f;
    private float m_pan = 0f;
    private float m_releaseTime = 0f;

    public SoundEnginePSM.SoundClip clip
    {
        get { return m_clip; }
        set { m_clip = value; }
    }
    public bool loop
    {
        get { return m_loop; }
        set { m_loop = value; }
    }
    public float relativePitch
    {
        get { return m_relativePitch; }
        set { m_relativePitch = value; }
    }
    public float volume
    {
        get { return m_volume; }
        set { m_volume = Mathf.Clamp01(value); }
    }
    public float pan {
        get { return m_pan; }
        set { m_pan = Mathf.Clamp(value, -1.0f, 1.0f); }
    }
    /// <summary>
    /// Only stored; AssignToSource does not apply it to the source.
    /// </summary>
    public float releaseTime {
        get { return m_releaseTime; }
        set { m_releaseTime = value; }
    }

    public SoundTrigger() { }

    public SoundTrigger(
        SoundEnginePSM.SoundClip clip,
        float pitch,
        float volume,
        float pan,
        bool loop,
        float releaseTime)
    {
        this.clip = clip;
        this.relativePitch = pitch;
        this.volume = volume;
        this.pan = pan;
        this.loop = loop;
        this.releaseTime = releaseTime;
    }

    public void AssignToSource(SoundEnginePSM.SoundSource source)
    {
        source.clip = m_clip;
        source.loop = loop;
        // The range check runs only on the Windows web player and only warns; the pitch is applied
        // either way.
        if (Application.platform == RuntimePlatform.WindowsWebPlayer && out_of_pitch(m_relativePitch) == true) {
            Debug.LogWarning("Note is being pitched too far.  WILL NOT SOUND CORRECT ON DEVICE");
        }
        source.pitch = m_relativePitch;
        source.volume = m_volume;
        // Only mono clips are panned; a clip with more channels is forced to centre, so pan 0.7 on
        // a stereo clip becomes 0.
        float panCombined = m_clip.channels == 1 ? Mathf.Clamp(m_pan, -1.0f, 1.0f) : 0;
        source.pan = panCombined;
    }
    private bool out_of_pitch(float pitchVal)
    {
        bool rc = false;
        // Accepts 0.25 to 4 inclusive; 0.2 or 4.5 return true.
        if (pitchVal < 0.25f || pitchVal > 4f) {
            rc = true;
        }
        return rc;
    }
}
