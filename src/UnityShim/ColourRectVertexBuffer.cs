/*
 * Keeps a four-vertex, position-only buffer that describes one screen rectangle, and queues it for
 * drawing through RenderRequest. Assigning rect rebuilds the vertices only when the new value
 * differs, flipping y against Screen.height so that rect coordinates run top-down. Draw either
 * captures a pixel matrix from GL or takes a matrix from the caller. Nothing is drawn until
 * RenderRequest.Flush runs.
 */
using System;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{
    public class ColourRectVertexBuffer : VertBuffer
    {
        const int NUM_VERTS = 4;
        const int POSITION_DIMENSIONS = 3;

        bool m_rectSet = false;
        Rect m_rect;
        public Rect rect
        {
            get { return m_rect; }
            set
            {
                m_rectSet = true;
                // The comparison is made before m_rect is overwritten, so assigning an equal rect
                // skips re-uploading the vertices.
                bool changed = !m_rect.Equals(value);
                m_rect = value;
                if (changed) update_buffer();
            }
        }

        public ColourRectVertexBuffer(Rect rect)
            : base(NUM_VERTS, new VertexFormat[] { VertexFormat.Float3 })
        {
            this.rect = rect;
        }

        public ColourRectVertexBuffer()
            : base(NUM_VERTS, new VertexFormat[] { VertexFormat.Float3 })
        {

        }

        public void Draw(Material material, float zVal)
        {
            GL.PushMatrix();
            // Render copies GL.current into the request at this point, so the pixel matrix is
            // captured before PopMatrix restores the previous matrix.
            GL.LoadPixelMatrix();
            RenderRequest.Render(DrawMode.TriangleStrip, sceVertexBuffer, 0, NUM_VERTS, zVal, material);
            GL.PopMatrix();
        }

        public void Draw(Material material, float zVal, ref Matrix4 modelToScreen)
        {
            RenderRequest.Render(DrawMode.TriangleStrip, sceVertexBuffer, 0, NUM_VERTS, zVal, material, ref modelToScreen);
        }

        void update_buffer()
        {
            if (!m_rectSet)
            {
                return;
            }

            // Corners are written top-left, top-right, bottom-left, bottom-right, which a triangle
            // strip draws as two triangles; e.g. with Screen.height 272, rect y 10 and height 20
            // give y 262 for the top pair and 242 for the bottom pair.
            float[] vertElems = new float[NUM_VERTS * POSITION_DIMENSIONS];
            int elemIndex = 0;

            // 0
            vertElems[elemIndex] = rect.x;
            vertElems[elemIndex + 1] = Screen.height-rect.y;
            // Every vertex sits at z 1; the depth used for sorting and the z offset both come from
            // the zVal passed to Draw.
            vertElems[elemIndex + 2] = 1;
            elemIndex += POSITION_DIMENSIONS;

            // 1
            vertElems[elemIndex] = rect.x + rect.width;
            vertElems[elemIndex + 1] = Screen.height-rect.y;
            vertElems[elemIndex + 2] = 1;
            elemIndex += POSITION_DIMENSIONS;

            // 2
            vertElems[elemIndex] = rect.x;
            vertElems[elemIndex + 1] = Screen.height-(rect.y + rect.height);
            vertElems[elemIndex + 2] = 1;
            elemIndex += POSITION_DIMENSIONS;

            // 3
            vertElems[elemIndex] = rect.x + rect.width;
            vertElems[elemIndex + 1] = Screen.height-(rect.y + rect.height);
            vertElems[elemIndex + 2] = 1;
            elemIndex += POSITION_DIMENSIONS;

            sceVertexBuffer.SetVertices(0, vertElems, 0, 0, NUM_VERTS);
        }
    }
}
