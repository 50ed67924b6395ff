using System;
using System.Text.RegularExpressions;

/// <summary>
/// Midi notes are represented as integers at the lowest level.
/// Running up and down a chromatic scale, thus the utility functions in this file
/// </summary>
public class MidiNote
{
    /// <summary>
    /// A lot of midi files work in octaves that start with -2
    /// </summary>
    public const int NOTE_MIN_OCTAVE = -2;
    /// <summary>
    /// Chromatic scale
    /// </summary>
    public const int NOTES_PER_OCTAVE = 12;

    /// <summary>
    /// Number of midi channels.
    /// </summary>
    public const int MIDI_MAX_CHANNELS = 16;

    /// <summary>
    /// Chanel Zero based index is the standard percussion channel.
    /// </summary>
    public const int PERCUSSION_CHANNEL = 9;

    /// <summary>
    /// Parsed names are clamped to 0..127, but the integer constructor and the +/- operators store
    /// any int, and NoteNumber keeps only the low byte.
    /// </summary>
    private int m_noteNumber;

    public byte NoteNumber
    {
        get {
            return (byte)m_noteNumber;
        }
    }

    #region Constructors
    
    /// <summary>
    /// Copy Constructor
    /// </summary>
    /// <param name="other"></param>
    public MidiNote(MidiNote other)
    {
        m_noteNumber = other.m_noteNumber;
    }
    /// <summary>
    /// Create a MidiNote from a number.
    /// </summary>
    /// <param name="fromInteger"></param>
    public MidiNote(int fromInteger)
    {
        m_noteNumber = fromInteger;
    }
    /// <summary>
    /// Create a MidiNote by name.
    /// </summary>
    /// <param name="noteName"></param>
    public MidiNote(string noteName)
    {
        // The regex is created lazily on first use and shared by all instances through a static
        // field.
        CreateRegex();
        int midiCode = 0;
        Match match = ms_noteRegex.Match(noteName);
        if (match.Success)
        {
            // Got three items, the note base, the sharp/flat, and the octave
            String noteBase = match.Groups[1].Value.ToUpper();
            String noteSharpFlat = match.Groups[2].Value;
            int octave = System.Convert.ToInt32(match.Groups[3].Value);

            // The regex group already allows only a single letter, so this check guards against a
            // pattern change rather than user input.
            if (noteBase.Length != 1)
            {
                throw new Exception("Not the length we're looking for");
            }
            // The table is indexed by letter minus 'A', so A maps to index 0 and G to index 6.
            int offset = (int)noteBase[0] - 65; // we start with A
            midiCode = NOTE_BASE_MIDI_TABLE[offset];

            // At this point it's sort of the same in all octaves
            midiCode += (octave - NOTE_MIN_OCTAVE) * NOTES_PER_OCTAVE;
            // A sharp or flat moves one semitone, so a flat C at the lowest octave becomes -1
            // before the clamp below.
            if (noteSharpFlat.Length != 0)
            {
                char type = noteSharpFlat[0];
                switch (type)
                {
                    case '#':
                        midiCode++;
                        break;
                    case 'b':
                    case 'B':
                        midiCode--;
                        break;
                    default:
                        throw new Exception("Not a flat or a sharp");
                }
            }
            // A failed match leaves midiCode at 0, which is C-2, rather than throwing.
            midiCode = Math.Max(0, Math.Min(127, midiCode));
        }
        // If it turns out bad, we just give it the base note value,
        // which is C-2

        m_noteNumber = midiCode;
    }

    #endregion
    #region Operators
    /// <summary>
    /// By converting two MidiNotes back into ints we can compute steps.
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static int operator -(MidiNote first, MidiNote second)
    {
        // Returns the interval in semitones, which is negative when the second note is higher.
        return first.m_noteNumber - second.m_noteNumber;
    }
    /// <summary>
    /// To be used, to compute a chord, only made half hazardously valid
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static int operator +(MidiNote first, MidiNote second)
    {
        return first.m_noteNumber + second.m_noteNumber;

    }
    /// <summary>
    /// To decrease or increase by n steps.
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static MidiNote operator -(MidiNote first, int second)
    {
        return new MidiNote(first.m_noteNumber - second);
    }
    /// <summary>
    /// To increase by n steps
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static MidiNote operator +(MidiNote first, int second)
    {
        return new MidiNote(first.m_noteNumber + second);
    }
    /// <summary>
    /// Useful for sorting
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static bool operator <(MidiNote first, MidiNote second)
    {
        bool result = false;
        if (first.m_noteNumber < second.m_noteNumber)
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Useful for sorting
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static bool operator >(MidiNote first, MidiNote second)
    {
        bool result = false;
        if (first.m_noteNumber > second.m_noteNumber)
        {
            result = true;
        }
        return result;
    }

    #endregion
    //general utility
    /// <summary>
    /// Useful for debugging, shows the note name, octave and midi value.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // Assumes a note number of zero or more; a negative value would give a negative index into
        // the name table.
        int octave = m_noteNumber / NOTES_PER_OCTAVE;
        int noteWithinOctave = m_noteNumber - (octave * NOTES_PER_OCTAVE);
        octave += NOTE_MIN_OCTAVE;
        return NOTE_BASE_NAMES[noteWithinOctave] + octave.ToString() + "(" + m_noteNumber + ")";
    }

    /// <summary>
    /// Initializes the regular expression, there's probably a better way to do this
    /// </summary>
    private static void CreateRegex()
    {
        if (ms_noteRegex == null)
        {
            ms_noteRegex = new Regex("\\s*([abcdefg])([#b]?)(-?[0-9])", RegexOptions.IgnoreCase);
        }
    }

    #region Static Data
    /// <summary>
    /// Utility to convert names to actual midi notes, mapped from character - 'A'
    /// </summary>
    public static int[] NOTE_BASE_MIDI_TABLE = { 9, 11, 0, 2, 4, 5, 7 };
    /// <summary>
    /// For displaying notes, utility basically
    /// </summary>
    public static string[] NOTE_BASE_NAMES = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
    /// <summary>
    /// parsing tool.
    /// </summary>
    private static Regex ms_noteRegex = null;
    #endregion
}
