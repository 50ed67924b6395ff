/*
 * Draws one textured, additively blended quad at a screen position with a rotation and scale. The
 * constructor gets a material from the material library and builds a four-vertex buffer spanning
 * -1..1 with 0..1 texture coordinates; Dispose releases both. Each Render rebuilds the transform
 * from position, rotation and scale, flipping y so that position is measured from the top of the
 * screen. Nothing is drawn while the sparkle is limited to correct pieces and pieceCorrect is
 * false.
 */
using System;
using UnityShim;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Vector2 = UnityShim.Vector2;
using Vector4 = Sce.PlayStation.Core.Vector4;
using Texture2D = UnityShim.Texture2D;
using Color = UnityShim.Color;

public class Sparkle
{
    private const int VERT_COUNT = 4;

    private Material m_material = null;
    private VertexBuffer m_vertexBuffer = null;
    private Matrix4 m_transform;
    private Vector2 m_position = Vector2.Zero;
    /// <summary>
    /// The quad spans -1..1, so the drawn size is twice the scale: 50 gives a 100-pixel sparkle.
    /// </summary>
    private float m_scale = 50;
    private float m_defaultScale;
    private float m_rotation;
    private MaterialName m_materialType;
    private bool m_onlyCorrect;

    // externally accessible values
    public Vector2 position { get { return m_position; } set { m_position = value; } }
    public float scale { get { return m_scale; } set { m_scale = value; } }
    public float defaultScale { get { return m_defaultScale; } set { m_defaultScale = value; } }
    public float rotation { get { return m_rotation; } set { m_rotation = value; } }

    public Sparkle(Texture2D texture, Color sparkleColour, float scale, bool additive, bool onlyCorrect)
    {
        m_defaultScale = scale;
        m_onlyCorrect = onlyCorrect;
        // choose material type
        if (additive)
            m_materialType = MaterialName.Opaque_Additive;
        else
            throw new NotImplementedException("Have removed the non-additive sparkle textures");

        // create the rendering assets
        m_material = MaterialLibrary.Instance.GetMaterial(m_materialType, texture);
        // Colour and transparency are set on the material returned by the library, which Dispose
        // releases by type and texture.
        m_material.color = sparkleColour;
        m_material.opaque = false;
        this.scale = scale;
        create_quad();
    }

    private bool m_enabled;
    public bool enabled
    {
        get { return m_enabled; }
        set
        {
            m_enabled = value;
        }
    }
    private bool m_pieceCorrect;
    public bool pieceCorrect
    {
        get { return m_pieceCorrect; }
        set { m_pieceCorrect = value; }
    }

    public void Dispose()
    {
        if (m_material != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(m_materialType, m_material.mainTexture);
            m_material = null;
        }
        if (m_vertexBuffer != null)
        {
            m_vertexBuffer.Dispose();
            m_vertexBuffer = null;
        }
    }

    /* create the render assets
     */
    private void create_quad()
    {
        // POS_COL is both the quad's half-size and a size factor, so each array holds 8 floats: x
        // and y for each of the 4 vertices.
        const int POS_COL = 1;

        float[] vertPositions = new float[VERT_COUNT * POS_COL * 2]; // x, y for each vert
        float[] texPositions = new float[VERT_COUNT * POS_COL * 2]; // once again, x, y

        m_vertexBuffer = new VertexBuffer(VERT_COUNT, VertexFormat.Float2, VertexFormat.Float2);

        /* verts
         */
        int idx = 0;
        // Vertices go round the square at (-1,-1), (1,-1), (1,1), (-1,1), which is the order the
        // TriangleFan draw needs to cover it with two triangles.
        vertPositions[idx] = -POS_COL; vertPositions[idx + 1] = -POS_COL;
        texPositions[idx] = 0; texPositions[idx + 1] = 0; idx += POS_COL * 2;

        vertPositions[idx] = POS_COL; vertPositions[idx + 1] = -POS_COL;
        texPositions[idx] = 1; texPositions[idx + 1] = 0; idx += POS_COL * 2;

        vertPositions[idx] = POS_COL; vertPositions[idx + 1] = POS_COL;
        texPositions[idx] = 1; texPositions[idx + 1] = 1; idx += POS_COL * 2;

        vertPositions[idx] = -POS_COL; vertPositions[idx + 1] = POS_COL;
        texPositions[idx] = 0; texPositions[idx + 1] = 1; idx += POS_COL * 2;

        /* vertex buffer
         */
        m_vertexBuffer.SetVertices(0, (Array)vertPositions);
        m_vertexBuffer.SetVertices(1, (Array)texPositions);
    }

    private void calculate_transform()
    {
        Matrix4 rot = Matrix4.RotationZ(m_rotation);
        // Scaling the X and Y columns scales the rotated axes, so the matrix rotates, scales
        // uniformly, then translates.
        rot.ColumnX *= m_scale;
        rot.ColumnY *= m_scale;
        // Y is flipped against Screen.height. On a 544-high screen, for example, a position y of
        // 100 ends up at 444.
        rot.ColumnW = new Vector4(m_position.x, Screen.height - m_position.y, 0, 1);

        // Kept in pixels: Render pushes the pixel matrix onto it.
        m_transform = rot;
    }

    public void Render(float zValue)
    {
        // A sparkle limited to correct pieces draws nothing until pieceCorrect is set.
        if (m_onlyCorrect && !m_pieceCorrect) return;

        calculate_transform();

        GL.PushMatrix(ref m_transform);
        GL.PushMatrix(ref GL.screenPixelMatrix);

        // Read after both pushes, so it holds the combined matrix for this draw; the two pops
        // below restore the stack.
        Matrix4 projMatrix = GL.current;

        RenderRequest.Render(DrawMode.TriangleFan, m_vertexBuffer, 0, VERT_COUNT, zValue, m_material, ref projMatrix);

        GL.PopMatrix();
        GL.PopMatrix();
    }
}
