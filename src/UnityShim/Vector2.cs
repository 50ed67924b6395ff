using System;
using System.Xml.Serialization;

namespace UnityShim
{
    /// <summary>
    /// Float 2D vector; the float counterpart of IntVector2.
    /// </summary>
    [Serializable]
    public struct Vector2 : IGameXml
    {
        [XmlIgnoreAttribute]
        public float m_x;
        [XmlIgnoreAttribute]
        public float m_y;

        public static readonly Vector2 Zero = new Vector2(0.0f, 0.0f);
        public static readonly Vector2 Half = new Vector2(0.5f, 0.5f);

        public float x
        {
            get { return m_x; }
            set { m_x = value; }
        }

        public float y
        {
            get { return m_y; }
            set { m_y = value; }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y; }
        }

        /// <summary>
        /// The components as an array, in the form Material.SetFloats takes.
        /// </summary>
        [XmlIgnoreAttribute]
        public float[] floats
        {
            get { return new float[] { m_x, m_y }; }
        }

        public Vector2(float x, float y)
        {
            m_x = x;
            m_y = y;
        }

        public static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }

        public static float Dot(Vector2 a, Vector2 b)
        {
            return a.x * b.x + a.y * b.y;
        }

        /// <summary>
        /// Returns the unit vector in this direction; the zero vector stays zero.
        /// </summary>
        public Vector2 Normalize()
        {
            float length = (float)Math.Sqrt(sqrMagnitude);
            return (length > 0.0f) ? this * (1.0f / length) : Zero;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public static Vector2 operator -(Vector2 v)
        {
            return new Vector2(-v.x, -v.y);
        }

        public static Vector2 operator *(Vector2 v, float s)
        {
            return new Vector2(v.x * s, v.y * s);
        }

        /// <summary>
        /// Reads "x" and "y" through ParseSingle and assigns them to this value.
        /// </summary>
        public void ReadXML(GameXmlReader reader)
        {
            x = reader.ParseSingle("x");
            y = reader.ParseSingle("y");
        }
    }
}
