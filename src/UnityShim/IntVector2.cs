using System;
using System.Xml.Serialization;

namespace UnityShim
{
    [Serializable]
    public struct IntVector2 : IGameXml
    {
        /// <summary>
        /// The raw fields are excluded from XML, so serialization uses the x and y properties
        /// instead.
        /// </summary>
        [XmlIgnoreAttribute]
        public int m_x;
        [XmlIgnoreAttribute]
        public int m_y;

        /// <summary>
        /// Shorthand for writing IntVector2(0, 0).
        /// </summary>
        public static readonly IntVector2 Zero = new IntVector2(0, 0);

        /// <summary>
        /// The X component of the vector.
        /// </summary>
        public int x
        {
            get { return m_x; }
            set { m_x = value; }
        }

        /// <summary>
        /// The Y component of the vector.
        /// </summary>
        public int y
        {
            get { return m_y; }
            set { m_y = value; }
        }

        /// <summary>
        /// Integer result, and it can overflow for components beyond about 46340.
        /// </summary>
        public int sqrMagnitude
        {
            get { return x * x + y * y; }
        }

        public IntVector2(int x, int y)
        {
            m_x = x;
            m_y = y;
        }

        public static IntVector2 Scale(IntVector2 a, IntVector2 b)
        {
            return new IntVector2(a.x * b.x, a.y * b.y);
        }

        //-----------------------------------------------
        //
        // Public operators
        //

        // Main operators

        /// <summary>
        /// Adds two vectors nd return result.
        /// </summary>
        /// <param name="a"><see cref="IntVector2"/> instance.</param>
        /// <param name="b"><see cref="IntVector2"/> instance.</param>
        /// <returns>A <see cref="IntVector2"/> instance.</returns>
        public static IntVector2 operator +(IntVector2 a, IntVector2 b)
        {
            return new IntVector2(a.x + b.x, a.y + b.y);
        }

        /// <summary>
        /// Subtracts two vectors and return result.
        /// </summary>
        /// <param name="a"><see cref="IntVector2"/> instance.</param>
        /// <param name="b"><see cref="IntVector2"/> instance.</param>
        /// <returns>A <see cref="IntVector2"/> instance.</returns>
        public static IntVector2 operator -(IntVector2 a, IntVector2 b)
        {
            return new IntVector2(a.x - b.x, a.y - b.y);
        }

        /// <summary>
        /// Scales the <see cref="IntVector2"/> instance by scalar <paramref name="s"/>.
        /// </summary>
        public static IntVector2 operator *(IntVector2 v, float s)
        {
            // Each product is truncated toward zero. For example, (3, -3) * 0.5 gives (1, -1).
            return new IntVector2((int)(v.x * s), (int)(v.y * s));
        }

        /// <summary>
        /// Reads "x" and "y" through ParseInt32 and assigns them to this value.
        /// </summary>
        public void ReadXML(GameXmlReader reader)
        {
            x = reader.ParseInt32("x");
            y = reader.ParseInt32("y");
        }
    }
}
