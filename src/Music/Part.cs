/// <summary>
/// Simple in house collapsing of the channel and track infomration
/// I feel it's necessary to mention, that by simple, I mentioned that
/// this code looks far to much like C++
/// </summary>
public class Part
{
    private int m_sourceTrack;
    private int m_sourceChannel;
    private PresetID m_preset;
    private int m_midiVolume;
    private int m_midiPan;
    private string m_trackName;

    public int Track
    {
        get { return m_sourceTrack; }
    }

    public int Channel
    {
        get { return m_sourceChannel; }
    }

    public string TrackName
    {
        get { return m_trackName; }
        set { m_trackName = value; }
    }

    public PresetID Patch
    {
        get { return m_preset; }
        set { m_preset = value; }
    }

    public int MidiVolume
    {
        get { return m_midiVolume; }
        set { m_midiVolume = value; }
    }

    public int MidiPan
    {
        get { return m_midiPan; }
        set { m_midiPan = value;}
    }

    public override string ToString()
    {
        string rv = "(" + Track + "," + Channel + ")";
        return rv;
    }

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="sourceTrack"></param>
    /// <param name="sourceChannel"></param>
    public Part(int sourceTrack, int sourceChannel, PresetID preset, int volume, int pan)
    {
        m_sourceTrack = sourceTrack;
        m_sourceChannel = sourceChannel;
        m_preset = preset;
        m_midiVolume = volume;
        m_midiPan = pan;
    }
    /// <summary>
    /// We need this method, because our list searches for by value.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
        bool rv = false;
        Part other = obj as Part;
        if (other == null)
        {
            return rv;
        }
        rv = (m_sourceTrack == other.m_sourceTrack &&
            m_sourceChannel == other.m_sourceChannel);
        return rv;
    }

    /// <summary>
    /// Hashcode, hopefully
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        // XOR makes (a,b) and (b,a) give the same hash, which is allowed because Equals still
        // tells them apart.
        return m_sourceTrack.GetHashCode() ^ m_sourceChannel.GetHashCode();
    }
}
