/*
 * Stores mesh data supplied by the caller: a vertex array, a vertex count set separately and not
 * kept in step with that array, and a triangle index array. RecalculateBounds does nothing.
 */
namespace UnityShim {
public class Mesh
{
    #region Private Fields
    private Vector3[] m_vertices;
    private int m_vertexCount;
    private int[] m_triangles;
    #endregion
    
    #region Public Interface
    public Vector3[] vertices
    {
        get { return m_vertices; }
        set { m_vertices = value; }
    }
    public int vertexCount
    {
        get { return m_vertexCount; }
        set { m_vertexCount = value; }
    }
    public int[] triangles
    {
        get { return m_triangles; }
        set { m_triangles = value; }
    }
    
    public void RecalculateBounds()
    {
        
    }
    #endregion
}

}
