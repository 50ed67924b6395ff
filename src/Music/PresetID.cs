/// <summary>
/// SF2 Preset identifier
/// </summary>
public class PresetID
{
    /// <summary>
    /// Invalid preset
    /// </summary>
    public static readonly PresetID INVALID_PRESET = new PresetID(-1, -1);

    private int m_bankNo;
    private int m_programNo;

    /// <summary>
    /// SF2 bank number
    /// </summary>
    public int Bank
    {
        get { return m_bankNo; }
        // Bank and Program can be set, so changing an instance that is already used as a hash key
        // breaks that lookup.
        set { m_bankNo = value; }
    }
    /// <summary>
    /// SF2 prg change number
    /// </summary>
    public int Program
    {
        get { return m_programNo; }
        set { m_programNo = value; }
    }

    /// <summary>
    /// as you might expect
    /// </summary>
    public PresetID()
    {
        m_bankNo = -1;
        m_programNo = -1;
    }

    /// <summary>
    /// as you might expect
    /// </summary>
    /// <param name="bankNo"></param>
    /// <param name="programNo"></param>
    public PresetID(int bankNo, int programNo)
    {
        m_bankNo = bankNo;
        m_programNo = programNo;
    }

    /// <summary>
    /// as you might expect
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
    {
        PresetID other = obj as PresetID;
        if (other == null)
        {
            return false; // nobody can equal a null
        }
        if (m_bankNo == other.Bank && m_programNo == other.Program)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// as you might expect
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        int val = 0;
        // Program values above 255 overlap the bank bits, which only causes hash collisions
        // because Equals still compares both fields.
        val = m_bankNo << 8 | m_programNo;
        return val.GetHashCode();
    }

    /// <summary>
    /// as you might expect
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        string str = "(";
        str += m_bankNo.ToString();
        str += ",";
        str += m_programNo.ToString();
        str += ")";
        return str;
    }
}
