/*
 * Wraps a BitArray as a fixed-size set of win flags with index access, in-place And and Or that
 * return this for chaining, and value equality over the bits. The copy constructor gives an
 * independent copy, so combining a copy leaves the source unchanged.
 */
using UnityShim;
using System.Collections;

public class WinStateArray {
    private BitArray m_bitArray;

    public bool this[int index] {
        get { return m_bitArray[index]; }
        set { m_bitArray[index] = value; }
    }

    public int Length { get { return m_bitArray.Length; } }
    public int Count { get { return m_bitArray.Count; } }

    public WinStateArray(int size) {
        m_bitArray = new BitArray(size);
    }

    public WinStateArray(WinStateArray other) {
        m_bitArray = new BitArray(other.m_bitArray);
    }

    public WinStateArray And(WinStateArray other) {
        // Modifies this array in place rather than producing a new one.
        m_bitArray.And(other.m_bitArray);
        return this;
    }

    public WinStateArray Or(WinStateArray other) {
        m_bitArray.Or(other.m_bitArray);
        return this;
    }

    public override bool Equals(object obj) {
        if (obj == this) {
            return true;
        }

        var other = obj as WinStateArray;
        if (other == null) {
            return false;
        }

        for (int i = 0; i < m_bitArray.Length; ++i) {
            if (m_bitArray[i] != other.m_bitArray[i]) {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode() {
        // Made from the set bits, as Equals compares them, so equal arrays hash alike.
        int hash = 0;
        for (int i = 0; i < m_bitArray.Length; ++i) {
            if (m_bitArray[i]) {
                // For example, with bits 1 and 3 set: 0*31+2 gives 2, then 2*31+4 gives 66.
                hash = hash * 31 + i + 1;
            }
        }
        return hash;
    }
}
