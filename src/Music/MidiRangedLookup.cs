/*
 * Stores values tagged with a key range and a velocity range, and finds each value whose two
 * ranges both contain a given key and velocity. MidiRange holds inclusive bounds, while KeyRange
 * and VelocityRange only give the two kinds of range separate types for Add. Entries are kept in
 * insertion order, so a lookup where ranges overlap returns several values, and one with no match
 * returns an empty array.
 */
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// A Midi range represents a range of values.
/// In practice, used for keys (notes) and velocity (note strength)
/// </summary>
public class MidiRange
{
    private int m_lowVal;
    private int m_highVal;

    public int Low
    {
        get { return m_lowVal; }
    }

    public int High
    {
        get { return m_highVal; }
    }

    /// <summary>
    /// True only when both bounds lie in 0..127 and low does not exceed high; the constructor does
    /// not check this.
    /// </summary>
    public bool IsValid
    {
        get
        {
            bool result = false;
            if ((m_lowVal >= 0 && m_lowVal < 128) &&
                (m_highVal >= 0 && m_highVal < 128) &&
                m_lowVal <= m_highVal)
            {
                result = true;
            }
            return result;
        }
    }

    public MidiRange(int lowVal, int highVal)
    {
        m_lowVal = lowVal;
        m_highVal = highVal;
    }

    /// <summary>
    /// Both bounds are inclusive: a range of 60:72 contains 60 and 72. An inverted range such as
    /// 10:5 contains nothing, and validity is not checked here.
    /// </summary>
    public bool Contains(int val)
    {
        bool result = false;
        if (val >= m_lowVal && val <= m_highVal)
        {
            result = true;
        }
        return result;
    }

    #region ToString
    public override string ToString()
    {
        return Low.ToString() +
            ":" + High.ToString();
    }
    #endregion ToString
}

public class KeyRange : MidiRange
{
    public KeyRange(int lowVal, int highVal)
        : base(lowVal, highVal)
    {
    }
}

public class VelocityRange : MidiRange
{
    public VelocityRange(int lowVal,  int highVal)
        : base(lowVal, highVal)
    { 
    }
}



public class MidiRangedLookup<T>
{
    /// <summary>
    /// Pairs one stored value with the two ranges that must both match for a lookup to return it.
    /// </summary>
    private struct DataInsert
    {
        public KeyRange m_keyRange;
        public VelocityRange m_VelocityRange;
        public T m_data;
        public DataInsert(T sampleParams, KeyRange keyRange, VelocityRange velRange)
        {
            m_keyRange = keyRange;
            m_VelocityRange = velRange;
            m_data = sampleParams;
        }
    }

    private List<DataInsert> m_noteRanges;

    public MidiRangedLookup()
    {
        Reset();
    }

    /// <summary>
    /// Replaces the list with a new one, so arrays returned earlier by Lookup or GetData are left
    /// as they were.
    /// </summary>
    public void Reset()
    {
        m_noteRanges = new List<DataInsert>();
    }

    public void Add(T data, KeyRange keyRange, VelocityRange velRange)
    {
        m_noteRanges.Add(new DataInsert(data, keyRange, velRange));
    }

    /// <summary>
    /// Scans every entry in insertion order. Example: with entries keyed 0:127/0:127 and
    /// 60:60/0:63, key 60 at velocity 100 matches only the first, because 100 falls outside 0:63.
    /// </summary>
    public T[] Lookup(int key, int velocity)
    {
        ArrayList rv = new ArrayList();
        foreach (DataInsert di in m_noteRanges)
        {
            if (di.m_keyRange.Contains(key) && di.m_VelocityRange.Contains(velocity))
            {
                rv.Add(di.m_data);
            }
        }
        // ToArray with typeof(T) turns the untyped ArrayList into a T array that can be cast back.
        return (T[])rv.ToArray(typeof(T));
    }
    /// <summary>
    /// Purely to make debugging easier.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        string str = "MidiRangedLookup: Count=" + m_noteRanges.Count + "\n";
        foreach (DataInsert di in m_noteRanges)
        {
            str += "  Key(" + di.m_keyRange.ToString() + ") Velocity(" +
                di.m_VelocityRange.ToString() + ") Object=" + di.m_data.ToString() + "\n";
        }
        return str;
    }

    /// <summary>
    /// Returns every stored value in insertion order, ignoring the ranges.
    /// </summary>
    public T[] GetData()
    {
        T[] values = new T[m_noteRanges.Count];
        int i = 0;
        foreach (DataInsert di in m_noteRanges)
        {
            values[i++] = di.m_data;
        }
        return values;
    }
}
