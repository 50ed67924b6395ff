/*
 * Keeps a fixed 30-slot matrix stack for 2D drawing, along with helpers that build an orthographic
 * pixel projection. PushMatrix(ref) stores a matrix combined with the level below, PushMatrix()
 * only moves up a slot for the caller to fill through current, and PopMatrix moves back down.
 * current reads and writes the top slot. screenPixelMatrix is computed at type initialization and
 * again only when UpdateMatrices runs.
 */
using Sce.PlayStation.Core;

namespace UnityShim
{
    public static class GL
    {
		public const float MIN_Z = 0.0f;
		public const float MAX_Z = 32767.0f;
		public const int QUADS = 1;
        private const int m_maxStackDepth = 30;
		/// <summary>
		/// One slot for each depth the asserts allow, 0 to 29.
		/// </summary>
		private static Matrix4[] m_matrixStack = new Matrix4[m_maxStackDepth];
        private static int m_curStack = 0;
        public static int currentIndex
        {
            get { return m_curStack; }
        }

        public static Matrix4 current
        {
            get { return m_matrixStack[m_curStack]; }
            set { m_matrixStack[m_curStack] = value; }
        }
        
        public static Matrix4 screenPixelMatrix = CalcPixelMatrix();

        public static void UpdateMatrices()
        {
            screenPixelMatrix = CalcPixelMatrix();
        }

        public static void PushMatrix()
		{
            // The new slot keeps whatever matrix it last held until current is set.
            m_curStack++;
            Errors.Assert(m_curStack < m_maxStackDepth);
        }

        public static void PushMatrix(ref Matrix4 combineMat)
        {
            m_curStack++;
            Errors.Assert(m_curStack < m_maxStackDepth);
            // At level 1 the matrix is stored as is, so slot 0 never takes part in combining; from
            // level 2 up it is multiplied with the level below.
            if (m_curStack > 1)
            {
                Matrix4.Multiply(ref combineMat, ref m_matrixStack[m_curStack - 1], out m_matrixStack[m_curStack]);
            }
            else
            {
                m_matrixStack[m_curStack] = combineMat;
            }
        }

		public static void PopMatrix()
		{
            Errors.Assert(m_curStack > 0);
            m_curStack--;
        }

		public static void LoadPixelMatrix()
		{
            Errors.Assert(m_curStack < m_maxStackDepth);
            Errors.Assert(m_curStack >= 0);
            m_matrixStack[m_curStack] = screenPixelMatrix;
        }

		public static void LoadPixelMatrix( float left, float right, float bottom, float top )
		{
            Errors.Assert(m_curStack < m_maxStackDepth);
            Errors.Assert(m_curStack >= 0);
            m_matrixStack[m_curStack] = CalcPixelMatrix(left, right, bottom, top);
        }

        public static Matrix4 CalcPixelMatrix()
        {
            // Spans a 1280 by 720 range scaled by realWidth/clampWidth and realHeight/clampHeight
            // and shifted by Screen.offset; when the real and clamp sizes match, x runs from
            // -offset.X to 1280 - offset.X.
            return CalcPixelMatrix(-Screen.offset.X, Screen.realWidth * 1280 / Screen.clampWidth - Screen.offset.X, -Screen.offset.Y, Screen.realHeight * 720 / Screen.clampHeight - Screen.offset.Y);
        }


        public static Matrix4 CalcPixelMatrix(float left, float right, float bottom, float top)
        {
            float zn = MIN_Z;
            float zf = MAX_Z;

            // Maps left to -1, right to +1, bottom to -1, top to +1, and z from 0..32767 onto
            // 0..1; equal left and right, or equal bottom and top, divide by zero.
            return new Matrix4(2.0f / (right - left), 0.0f, 0.0f, 0.0f,
                               0.0f, 2.0f / (top - bottom), 0.0f, 0.0f,
                               0.0f, 0.0f, 1.0f / (zf - zn), 0.0f,
                               -(right + left) / (right - left), -(top + bottom) / (top - bottom), -zn / (zf - zn), 1.0f);
        }


        public static void LoadIdentity()
        {
            m_matrixStack[m_curStack] = new Matrix4( 1.0f, 0.0f, 0.0f, 0.0f,
                                                     0.0f, 1.0f, 0.0f, 0.0f,
                                                     0.0f, 0.0f, 1.0f, 0.0f,
                                                     0.0f, 0.0f, 0.0f, 1.0f );
        }
        

		public static void LoadOrtho()
		{
		}


		public static void Begin(int type)
		{
		}

		public static void End()
		{
		}

		public static void Vertex3(float x, float y, float z)
		{
		}
    }
}
