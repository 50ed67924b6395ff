/*
 * Wraps one bar's fixed note array with indexed access and a log dump.
 */
using UnityShim;

public class Bar {
    Note[] m_notes;

    public Note this[int index] {
        get { return m_notes[index]; }
    }

    public int Length {
        get { return m_notes.Length; }
    }

    public Bar(Note[] notes) {
        m_notes = notes;
    }

    public Note[] Notes {    // this is needed for jam tracks
        get { return m_notes; }
    }
	// used to visualize bars
    public virtual void DumpNotes() {
        foreach (Note note in m_notes) {
            // Duration over BarLength gives a fraction, e.g. 240 ticks of a 960-tick bar logs
            // 0.25.
            UnityShim.Debug.Log(string.Format("NOTEDUMP: time ({0}) duration ({1})", note.BarDelta, ((float) note.Duration) / ((float) note.BarLength)));
        }
    }
}
