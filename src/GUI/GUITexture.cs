/*
 * Draws one texture as a screen-space rectangle sized to the texture's pixel dimensions.
 * Instantiate takes the bound texture, builds a vertex buffer from GetRect and fetches an
 * alpha-blend material from MaterialLibrary for it. Retire gives that material back and disposes
 * the buffer. instantiatedTexture can be replaced between those two calls, which resizes the
 * buffer and retextures the material. DoRender then draws the buffer in screen pixel space at the
 * z value handed down by the parent.
 */
using System;
using UnityShim;
using Sce.PlayStation.Core; // For Vector3
using Vector2 = UnityShim.Vector2;
using System.Xml.Serialization;

[Serializable]
public class GUITexture : GUIComponent , IGameXml
{
    #region MEMBER DATA

    /// <summary>
    /// The bound texture; its texture is also the key used to get and release the shared material.
    /// </summary>
    [XmlIgnore]
    public GenericResourceBinding<TextureResource>
                                m_texture               = new GenericResourceBinding<TextureResource>();

    #endregion MEMBER DATA


    #region PROPERTIES

    #region Master Properties

    public GenericResourceBinding<TextureResource> texture { get { return m_texture; } set { m_texture = value; } }
    #endregion Master Properties

    #region Slave Properties

    [NonSerialized]
    RectVertexBuffer m_vertexBuffer = null;
    [NonSerialized]
    Material m_material = null;
    [NonSerialized]
    Texture2D m_instantiatedTexture = null; //< Will be set to texture on instantiation. May be set
    [XmlIgnore]                             //< to a masked texture at a later date.
    public Texture2D instantiatedTexture 
    { 
        get { return m_instantiatedTexture; }
        // The field is set before GetRect runs, so the vertex buffer takes the new texture's size;
        // this needs Instantiate to have created the buffer and material first.
        set
        {
            m_instantiatedTexture = value;

            m_vertexBuffer.rect = GetRect();
            m_material.mainTexture = value;
        }
    }
    #endregion Slave Properties

    #endregion PROPERTIES


    #region CONSTRUCTION

    #endregion CONSTRUCTION

    #region OVERRIDES

	protected override void Instantiate()
	{
		base.Instantiate();
		
        // Assigned before GetRect so the first rect uses the bound texture's size.
        m_instantiatedTexture = texture.resource.texture;
		
		Rect rect = GetRect();
        m_vertexBuffer = new RectVertexBuffer(rect);
        m_material = MaterialLibrary.Instance.GetMaterial(MaterialName.ALPHA_BLEND, texture.resource.texture);
    }

    protected override void Retire()
	{
        m_instantiatedTexture = null;
        if (m_material != null)
        {
            // Released with the bound texture, the same key passed to GetMaterial, even if
            // instantiatedTexture has since been replaced.
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.ALPHA_BLEND, texture.resource.texture);
        }
        if (m_vertexBuffer != null) { m_vertexBuffer.Dispose(); }
        m_vertexBuffer = null;

		base.Retire();
    }

    public override void ForEachResourceBinding(Resource.BindingAction action)
	{
        base.ForEachResourceBinding(action);
        action(m_texture);
    }

    protected override void DoRender(ref float zValue)
	{
        // Draws in screen pixel space, pushing the pixel matrix first and popping it afterwards.
        Matrix4 projMtx = GL.screenPixelMatrix;
        GL.PushMatrix(ref projMtx);
        {
            Matrix4 pixelMtx = GL.current;

            // Do not offset here since it's done within Draw...
            m_vertexBuffer.Draw(m_material, zValue, ref pixelMtx);
        }
        GL.PopMatrix();
    }
	
    /// <summary>
    /// A rect at GetDrawPosition sized to the texture, so a 128x64 texture gives width 128 and
    /// height 64; with no texture it is 0x0.
    /// </summary>
    public override Rect GetRect()
    {
        
        int width, height;
        if (instantiatedTexture != null)
        {
            width = instantiatedTexture.width;
            height = instantiatedTexture.height;
        } 
        else
        {
            width  = height = 0;
        }
        Vector2 drawPosition = GetDrawPosition(width, height);

        return new Rect(drawPosition.x, drawPosition.y, width, height);
        
    }
    #endregion OVERRIDES

    #region INTERNAL METHODS
    #endregion

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        texture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("texture");
    }
};
