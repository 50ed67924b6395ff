/*
 * A float rectangle with x, y, width and height, where right = x + width and bottom = y + height.
 * Equals compares fields within Mathf.Approximately tolerance, and Combine returns the bounding
 * box of two rectangles.
 */
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System;

namespace UnityShim
{
    /// <summary>
    /// Shim struct for UnityEngine.Rect
    /// </summary>
    public struct Rect
    {
        /// <summary>
        /// Set once from Screen.width/height when Rect's static fields first initialise; later
        /// changes to Screen don't update it.
        /// </summary>
        public static readonly Rect Screen = new Rect(0, 0, UnityShim.Screen.width, UnityShim.Screen.height);
        public static readonly Rect zero = new Rect(0, 0, 0, 0);

        private float mX;
        private float mY;
        private float mW;
        private float mH;

        public float height { get { return mH; } set { mH = value; } }
        public float width { get { return mW; } set { mW = value; } }
        public float x { get { return mX; } set { mX = value; } }
        public float y { get { return mY; } set { mY = value; } }

        public float left { get { return mX; } }
        public float right { get { return mX + mW; } }
        public float top { get { return mY; } }
        public float bottom { get { return mY + mH; } }

        public Vector2 center { get { return new Vector2(mX + mW * 0.5f, mY + mH * 0.5f); } }

        public Rect(float x, float y, float width, float height)
        {
            mX = x;
            mY = y;
            mW = width;
            mH = height;
        }

        /// <summary>
        /// All four edges are inclusive and z is ignored.
        /// </summary>
        public bool Contains(Vector3 coord)
        {
            if (coord.x < mX) { return false; }
            if (coord.x > mX + width) { return false; }
            if (coord.y < mY) { return false; }
            if (coord.y > mY + height) { return false; }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Rect)) { return false; }

            Rect other = (Rect)obj;
            // Uses tolerance rather than exact equality, so rectangles that differ only by float
            // rounding compare equal.
            if (!Mathf.Approximately(this.mX, other.mX)) { return false; }
            if (!Mathf.Approximately(this.mY, other.mY)) { return false; }
            if (!Mathf.Approximately(this.mW, other.mW)) { return false; }
            if (!Mathf.Approximately(this.mH, other.mH)) { return false; }

            return true;
        }

        public override int GetHashCode()
        {
            return mX.GetHashCode() ^ mY.GetHashCode() ^ mW.GetHashCode() ^ mH.GetHashCode();
        }

        /// <summary>
        /// For example, (0,0,10,10) combined with (5,5,10,10) gives xMin 0, xMax 15, yMin 0, yMax
        /// 15, so the result is (0,0,15,15).
        /// </summary>
        public static Rect Combine(Rect a, Rect b)
        {
            float xMin = Math.Min(a.left, b.left);
            float xMax = Math.Max(a.right, b.right);
            float yMin = Math.Min(a.top, b.top);
            float yMax = Math.Max(a.bottom, b.bottom);

            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }
    }
}
