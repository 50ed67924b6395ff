public class TimeSig
{

    /// <summary>
    /// The number of notated beats (numerator):  The * number is the # of beats.
    /// </summary>
    private byte m_numerator = 0;

    /// <summary>
    /// The value of a notated beat (denominator):
    /// * denominator = 1 : 2 whole notes make a bar (numerator=2)
    /// * denominator = 2 : 2 half notes make a bar (numerator=2) | 4 half notes
    /// * denominator = 3 : 3 quarter notes make a bar (numerator=3) | 6 quarter notes
    /// * denominator = 4 : 4 eighth notes make a bar | 8 eighth notes make a bar
    /// * denominator = 5 : 5 sixteenth notes make a bar | W
    /// * denominator = 6 : 6 thirty second notes make a bar | W
    /// </summary>
    private byte m_denominator = 0;

    /// <summary>
    /// The number of 32nd notes that correspond to a metronome tick (midi clocks per click)
    /// 24 = 24 notes = 6 32nd notes --> quarter note tick
    /// 48 = 48 notes = 12 32nd notes --> eighth notes tick (two ticks per quarter note)
    /// 72 = 72 notes = 18 32nd notes --> triplet eighth note
    /// 96 = 96 notes = 24 32nd notes --> sixteenth notes tick
    /// </summary>
    private byte m_metronome = 0;

    /// <summary>
    /// The number of 32nd notes per quarter note (midi parts/quarter)
    /// Always uses 8: first is 1:8 (1 click equals 1 eighth note)
    /// 8 = 4:4
    /// 9 = 4:4 with triplet element
    /// 12 = 3:2
    /// 16 = 4:4 with sixteenth note element
    /// </summary>
    private byte m_thirtySeconds = 0;

    /// <summary>
    /// Default is 4/4 with 24 clocks per click and 8 thirty-seconds per quarter note.
    /// </summary>
    public static readonly TimeSig DEFAULT = new TimeSig(4, 4, 24, 8);


    public TimeSig(byte numerator, byte denominator, byte metronome, byte thirtySeconds)
    {
        this.m_numerator = numerator;
        this.m_denominator = denominator;
        this.m_metronome = metronome;
        this.m_thirtySeconds = thirtySeconds;
    }

    public override string ToString()
    {
        string rc = m_numerator.ToString() + " / " +
            m_denominator.ToString() + " (" +
            m_metronome + ":" + m_thirtySeconds + ")";
        return rc;
    }

    public byte Denominator { get { return m_denominator; } }
    public byte Numerator { get { return m_numerator; } }
    public byte Metronome { get { return m_metronome; } }
    public byte ThirtySeconds { get { return m_thirtySeconds; } }
}
