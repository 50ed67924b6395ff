/*
 * Supplies tile materials for six piece looks (correct, incorrect and muted), each in a plain and
 * a highlighted form, and each backed by a texture binding read from game XML. ReadXML fills the
 * six bindings and ForEachResourceBinding hands them to the resource system. Instantiate then
 * turns each loaded texture into a SIMPLE material from MaterialLibrary. The indexer picks one of
 * those materials from an ePieceState flag set, SetScissor and ClearScissor clip every material
 * that exists at once, and Retire releases each material under the same library key it was fetched
 * with. Instantiate must run before the indexer returns anything but null.
 */
using System;
using UnityShim;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System.Xml.Serialization;

[System.Serializable]
public class TileSet : TileSetBase, IGameXml
{
    #region Fields
    /// <summary>
    /// Each binding starts as an empty instance, so ForEachResourceBinding has an object to pass
    /// before ReadXML runs.
    /// </summary>
    private GenericResourceBinding<TextureResource> m_correct = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_correct_hilite = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_incorrect = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_incorrect_hilite = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_mute = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_mute_hilite = new GenericResourceBinding<TextureResource>();
    #endregion

    #region IGameXml    
    public GenericResourceBinding<TextureResource> correct
    {
        get { return m_correct; }
        set { m_correct = value; }
    }
    public GenericResourceBinding<TextureResource> correct_hilite
    {
        get { return m_correct_hilite; }
        set { m_correct_hilite = value; }
    }
    public GenericResourceBinding<TextureResource> incorrect
    {
        get { return m_incorrect; }
        set { m_incorrect = value; }
    }
    public GenericResourceBinding<TextureResource> incorrect_hilite
    {
        get { return m_incorrect_hilite; }
        set { m_incorrect_hilite = value; }
    }
    public GenericResourceBinding<TextureResource> mute
    {
        get { return m_mute; }
        set { m_mute = value; }
    }
    public GenericResourceBinding<TextureResource> mute_hilite 
    {
        get { return m_mute_hilite; }
        set { m_mute_hilite = value; }
    }
    #region DimensionProps
    /// <summary>
    /// Both dimensions come from the correct texture, so the correct binding must have a loaded
    /// resource before width or height is read.
    /// </summary>
    public override int width { get { return correct.resource.texture.width; } }
    public override int height { get { return correct.resource.texture.height; } }
    #endregion
    #endregion

    #region lifetime
    /// <summary>
    /// Base setup runs first, then each texture gets its material. A null texture yields a null
    /// material, and the indexer then returns null for the states mapped to it.
    /// </summary>
    protected override void Instantiate()
    {
        base.Instantiate();
        
        Debug.Log("About to Instaniate tiles");
        
        correctMaterial     = create_material(correct.resource.texture);
        correctHiMaterial   = create_material(correct_hilite.resource.texture);
        incorrectMaterial   = create_material(incorrect.resource.texture);
        incorrectHiMaterial = create_material(incorrect_hilite.resource.texture);
        muteMaterial        = create_material(mute.resource.texture);
        muteHiMaterial      = create_material(mute_hilite.resource.texture);
        Debug.Log("Instanitated tiles");
    }
    
    /// <summary>
    /// Releases only the materials that Instantiate actually got, passing the same SIMPLE name and
    /// texture so the library can match each release to its earlier GetMaterial. Each field is then
    /// nulled, so a repeated Retire releases nothing twice. Base teardown comes last, the reverse
    /// of Instantiate.
    /// </summary>
    protected override void Retire()
    {
        if (correctMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, correct.resource.texture);}
        correctMaterial = null;
        
        if (correctHiMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, correct_hilite.resource.texture);}
        correctHiMaterial = null;

        if (incorrectMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, incorrect.resource.texture);}
        incorrectMaterial = null;

        if (incorrectHiMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, incorrect_hilite.resource.texture);}
        incorrectHiMaterial = null;
        
        if (muteMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, mute.resource.texture);}
        muteMaterial = null;
        
        if (muteHiMaterial != null)
        {MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, mute_hilite.resource.texture);}
        muteHiMaterial = null;
        
        base.Retire();
    }
    #endregion

    #region Resource
    /// <summary>
    /// Passes the base bindings first, then all six textures, the same set that Instantiate and
    /// Retire read.
    /// </summary>
    public override void ForEachResourceBinding(Resource.BindingAction action)
    {
        base.ForEachResourceBinding(action);
        action( m_correct );
        action( m_correct_hilite );
        action( m_incorrect );
        action( m_incorrect_hilite );
        action( m_mute );
        action( m_mute_hilite ); 
    }
    #endregion

    // Material handling, take a ePieceState, return the correct material
    [NonSerialized]
    private Material correctMaterial;
    [NonSerialized]
    private Material correctHiMaterial;
    [NonSerialized]
    private Material incorrectMaterial;
    [NonSerialized]
    private Material incorrectHiMaterial;
    [NonSerialized]
    private Material muteMaterial;
    [NonSerialized]
    private Material muteHiMaterial;

    #region op methods
    /// <summary>
    /// Maps a flag set to a material: MUTED wins over INCORRECT, and SELECTED picks the highlighted
    /// form. With NORMAL 0, SELECTED 1, MUTED 2 and INCORRECT 4, a value of 5 gives the incorrect
    /// highlight, 6 gives the plain mute and 7 gives the mute highlight. Any value outside 0 to 7
    /// matches no case and yields null.
    /// </summary>
    public Material this [ePieceState state] 
    {
        get
        {
            Material retVal = null;
            switch (state)
            {
                case ePieceState.NORMAL:
                {
                    retVal =  correctMaterial;
                    break;
                }
                case ePieceState.SELECTED:
                {
                    retVal = correctHiMaterial;
                    break;
                }
                case ePieceState.INCORRECT:
                {
                    retVal = incorrectMaterial;
                    break;
                }
                case ePieceState.INCORRECT | ePieceState.SELECTED:
                {
                    retVal = incorrectHiMaterial;
                    break;
                }
                // Incorrect has no muted look of its own, so a muted incorrect piece draws like
                // any other muted piece.
                case ePieceState.MUTED:
                case ePieceState.INCORRECT | ePieceState.MUTED:
                {
                    retVal = muteMaterial;
                    break;
                }
                case ePieceState.SELECTED | ePieceState.MUTED:
                case ePieceState.INCORRECT | ePieceState.SELECTED | ePieceState.MUTED:
                {
                    retVal = muteHiMaterial;
                    break;
                }
            }
            return retVal;
        }
    }
    #endregion
    
    #region materials
    /// <summary>
    /// Returns null when the texture is null or the library yields nothing. Otherwise the alpha
    /// blend is set so the written alpha is destination alpha minus source alpha; for example, 1.0
    /// minus 0.25 gives 0.75. The colour mask is also set to ALL.
    /// </summary>
    private Material create_material(Texture texture)
    {
        Material mat = null;
        
        if (texture != null)
        {
            mat = MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, texture);

            if (mat != null)
            {
                mat.blendFuncModeAlpha = BlendFuncMode.ReverseSubtract;
                mat.srcBlendAlpha = BlendFuncFactor.One;
                mat.destBlendAlpha = BlendFuncFactor.One;
                mat.colourMask = ColourMask.ALL;
            }
        }
        return mat;
    }
    #endregion
    
    
    #region Scissor
    /// <summary>
    /// Applies one rectangle to every material that exists and switches clipping on. Materials that
    /// Instantiate left null are skipped, so a call before Instantiate changes nothing.
    /// </summary>
    public override void SetScissor(int x, int y, int width, int height)
    {
        Rectangle scissor = new Rectangle(x, y, width, height);
        if (correctMaterial != null)
        {
            correctMaterial.scissor = true;
            correctMaterial.scissorRectangle = scissor;
        }
        if (correctHiMaterial != null)
        {
            correctHiMaterial.scissor = true;
            correctHiMaterial.scissorRectangle = scissor;
        }
        if (incorrectMaterial != null)
        {
            incorrectMaterial.scissor = true;
            incorrectMaterial.scissorRectangle = scissor;
        }
        if (incorrectHiMaterial != null)
        {
            incorrectHiMaterial.scissor = true;
            incorrectHiMaterial.scissorRectangle = scissor;
        }
        if (muteMaterial != null)
        {
            muteMaterial.scissor = true;
            muteMaterial.scissorRectangle = scissor;
        }
        if (muteHiMaterial != null)
        {
            muteHiMaterial.scissor = true;
            muteHiMaterial.scissorRectangle = scissor;
        }
    }
    
    /// <summary>
    /// Only switches clipping off; each material keeps its last rectangle until the next SetScissor
    /// replaces it.
    /// </summary>
    public override void ClearScissor()
    {
        if (correctMaterial != null)
        {
            correctMaterial.scissor = false;
        }
        if (correctHiMaterial != null)
        {
            correctHiMaterial.scissor = false;
        }
        if (incorrectMaterial != null)
        {
            incorrectMaterial.scissor = false;
        }
        if (incorrectHiMaterial != null)
        {
            incorrectHiMaterial.scissor = false;
        }
        if (muteMaterial != null)
        {
            muteMaterial.scissor = false;
        }
        if (muteHiMaterial != null)
        {
            muteHiMaterial.scissor = false;
        }
    }
    #endregion
    
    // IGameXml
    #region ReadXML
    public override void ReadXML(GameXmlReader reader)
    {
        // base values
        base.ReadXML(reader);

        // Base values are read first. Each binding is then looked up by the element name that
        // matches its property, and the result replaces the empty binding made at construction.
        correct = reader.ParseCustom<GenericResourceBinding<TextureResource>>("correct");
        correct_hilite = reader.ParseCustom<GenericResourceBinding<TextureResource>>("correct_hilite");
        incorrect = reader.ParseCustom<GenericResourceBinding<TextureResource>>("incorrect");
        incorrect_hilite = reader.ParseCustom<GenericResourceBinding<TextureResource>>("incorrect_hilite");
        mute = reader.ParseCustom<GenericResourceBinding<TextureResource>>("mute");
        mute_hilite = reader.ParseCustom<GenericResourceBinding<TextureResource>>("mute_hilite");
    }
    #endregion
}
