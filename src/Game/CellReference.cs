/*
 * Integer grid cell coordinates with value equality, offset arithmetic and distance measures;
 * INVALID at (-1, -1) marks the absence of a cell.
 */
using System;
using UnityShim;

public struct CellReference
{
    public static readonly CellReference INVALID = new CellReference(-1, -1);

    int m_x;
    int m_y;

    public CellReference(Vector2 cellPos)
    {
        // Casting truncates toward zero, so (2.9, -0.5) becomes (2, 0).
        m_x = (int)cellPos.x;
        m_y = (int)cellPos.y;
    }

    public CellReference(int x, int y)
    {
        m_x = x;
        m_y = y;
    }

    public int x { get { return m_x; } set { m_x = value; } }

    public int y { get { return m_y; } set { m_y = value; } }

    /// <summary>
    /// Measured from the origin, so applied to a difference a - b it gives the grid step count: (3,
    /// -2) yields 5.
    /// </summary>
    public int taxiCabDistance { get { return Math.Abs(m_x) + Math.Abs(m_y); } }

    /// <summary>
    /// Squared Euclidean length, which avoids a square root when comparing distances: (3, -2)
    /// yields 13.
    /// </summary>
    public int distSquared { get { return m_x * m_x + m_y * m_y; } }

    public static bool operator ==(CellReference a, CellReference b)
    {
        if (ReferenceEquals(a, b))
            return true;
        else
        {
            if ((object)a == null || (object)b == null)
                return false;
            else
                return a.x == b.x && a.y == b.y;
        }
    }

    public static bool operator !=(CellReference a, CellReference b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is CellReference))
            return false;

        CellReference other = (CellReference)obj;

        return m_x == other.m_x && m_y == other.m_y;
    }

    public bool Equals(CellReference other)
    {
        return m_x == other.m_x && m_y == other.m_y;
    }

    public override int GetHashCode()
    {
        // Equal cells hash alike; (1, 2) and (2, 1) both hash to 3, and Equals tells them apart.
        return m_x ^ m_y;
    }

    public override string ToString()
    {
        return m_x.ToString() + ", " + m_y.ToString();
    }

    public static CellReference operator +(CellReference a, CellReference b)
    {
        return new CellReference(a.m_x + b.m_x, a.m_y + b.m_y);
    }

    public static CellReference operator -(CellReference a, CellReference b)
    {
        return new CellReference(a.m_x - b.m_x, a.m_y - b.m_y);
    }
}
