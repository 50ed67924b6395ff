/*
 * Builds and hands out the materials for a tile set drawn as tile pieces, per-row brackets and
 * grooves, choosing among them by an ePieceState flag set. ReadXML fills the texture bindings and
 * tuning values, and ForEachResourceBinding exposes the bindings for loading. Instantiate then
 * creates the materials and one Sparkle per row. GetMaterial maps a material type, a state and a
 * row to one of those materials, while blendRange, dimCorrect and the scissor methods adjust the
 * already created materials in place. Retire disposes the sparkles and releases each library
 * material under the name and texture it was fetched with.
 */
using System;
using UnityShim;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System.Xml.Serialization;
using Vector2 = UnityShim.Vector2;

#region alpha test stuff
/// <summary>
/// Bit flags that combine freely: SELECTED is 1, MUTED is 2 and INCORRECT is 4, so a muted
/// incorrect piece is 6 and NORMAL (0) means no flag is set. Each lookup tests single bits with a
/// mask, and the precedence among the bits differs for each material kind.
/// </summary>
[Flags]
public enum ePieceState
{
    NORMAL    = 0,
    SELECTED  = (1 << 0) ,
    MUTED     = (1 << 1),
    INCORRECT = (1 << 2),
}
#endregion

[System.Serializable]
public class TileSetNew : TileSetBase, IGameXml
{
    #region Consts
    /// <summary>
    /// NUM_MATERIAL_TYPES only counts the kinds; GetMaterial has no case for it and returns null.
    /// </summary>
    public enum MaterialType
    {
        TILE = 0,
        BRACKET,
        GROOVE,
        
        NUM_MATERIAL_TYPES,
    }
    
    /// <summary>
    /// The values index the outer array of m_bracketMaterials, and NUM_BRACKET_TYPES (4) sizes that
    /// array, so any new kind must go before that last entry.
    /// </summary>
    public enum BracketType
    {
        SELECTED = 0,
        CORRECT ,
        INCORRECT,
        MUTED,
        
        NUM_BRACKET_TYPES,
    }
    /// <summary>
    /// The values index m_grooveMaterials, which NUM_GROOVE_TYPES (3) sizes; the selected state has
    /// no groove of its own.
    /// </summary>
    public enum GrooveType
    {
        CORRECT = 0,
        INCORRECT,
        MUTED,
        
        NUM_GROOVE_TYPES,
    }
    
    /// <summary>
    /// Number of bracket rows backed by the six row bindings. The bracket arrays always hold this
    /// many slots, whatever numRows says.
    /// </summary>
    private const int MAX_ROWS = 6;
    
    // Different FX store xRange different
    private static readonly string MAGIC_X_RANGE = (Application.platform == RuntimePlatform.PS3) ? "xRange[0]" : "xRange";
    #endregion

    #region Fields
    // Serialized Item, to be populated by Gameshell
    private GenericResourceBinding<TextureResource> m_tilePiece = new GenericResourceBinding<TextureResource>();
    /// <summary>
    /// Used in place of tilePiece whenever the INCORRECT bit is set.
    /// </summary>
    private GenericResourceBinding<TextureResource> m_incorrectTilePiece = new GenericResourceBinding<TextureResource>();
    /// <summary>
    /// Each of the six row bindings gives one bracket row its own texture, while the selected and
    /// muted brackets use a single texture shared by every row.
    /// </summary>
    private GenericResourceBinding<TextureResource> m_row1Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_row2Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_row3Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_row4Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_row5Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_row6Bracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_selectedBracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_mutedBracket = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_correctGroove = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TextureResource> m_mutedGroove = new GenericResourceBinding<TextureResource>();
    /// <summary>
    /// create_sparkles reads this binding's resource directly, so it must be loaded before
    /// Instantiate.
    /// </summary>
    private GenericResourceBinding<TextureResource> m_sparkleTexture = new GenericResourceBinding<TextureResource>();
    private GenericResourceBinding<TileGrooveLines> m_grooveLines = new GenericResourceBinding<TileGrooveLines>();
    
    /// <summary>
    /// Colour given to the incorrect groove and bracket materials; white leaves the texture
    /// untinted.
    /// </summary>
    private Color m_incorrectTint = Color.white;
    /// <summary>
    /// Value for the AddColour shader input on the correct groove and bracket materials.
    /// </summary>
    private Color m_addColour = new Color(0.6f,0.6f,0.6f,1.0f);
    
    /// <summary>
    /// The sparkle settings are read only by create_sparkles, so a change takes effect at the next
    /// Instantiate.
    /// </summary>
    private Color m_sparkleTint = Color.darkGrey;
    private float m_sparkleScale = 20.0f;
    private bool m_sparkleAdditive = true;
    private bool m_sparkleOnlyCorrect = true;
    
    /// <summary>
    /// Sets how many sparkles are made. It is not checked against MAX_ROWS, and a negative value
    /// makes the array allocation throw OverflowException.
    /// </summary>
    private int m_numRows = 4;
    #endregion

    #region IGameXml
    public GenericResourceBinding<TextureResource> tilePiece
    {
        get { return m_tilePiece; }
        set { m_tilePiece = value; }
    }
    
    public GenericResourceBinding<TextureResource> incorrectTilePiece
    {
        get { return m_incorrectTilePiece; }
        set { m_incorrectTilePiece = value; }
    }
    
    public GenericResourceBinding<TextureResource> row1Bracket
    {
        get { return m_row1Bracket; }
        set { m_row1Bracket = value; }
    }
    public GenericResourceBinding<TextureResource> row2Bracket
    {
        get { return m_row2Bracket; }
        set { m_row2Bracket = value; }
    }
    public GenericResourceBinding<TextureResource> row3Bracket
    {
        get { return m_row3Bracket; }
        set { m_row3Bracket = value; }
    }
    public GenericResourceBinding<TextureResource> row4Bracket
    {
        get { return m_row4Bracket; }
        set { m_row4Bracket = value; }
    }
    public GenericResourceBinding<TextureResource> row5Bracket
    {
        get { return m_row5Bracket; }
        set { m_row5Bracket = value; }
    }
    public GenericResourceBinding<TextureResource> row6Bracket
    {
        get { return m_row6Bracket; }
        set { m_row6Bracket = value; }
    }
    
    public GenericResourceBinding<TextureResource> selectedBracket
    {
        get { return m_selectedBracket; }
        set { m_selectedBracket = value; }
    }
    
    public GenericResourceBinding<TextureResource> mutedBracket
    {
        get { return m_mutedBracket; }
        set { m_mutedBracket = value; }
    }
    
    public GenericResourceBinding<TextureResource> correctGroove
    {
        get { return m_correctGroove; }
        set { m_correctGroove = value; }
    }
    
    public GenericResourceBinding<TextureResource> mutedGroove
    {
        get { return m_mutedGroove; }
        set { m_mutedGroove = value; }
    }
    
    public GenericResourceBinding<TextureResource> sparkleTexture
    {
        get { return m_sparkleTexture; }
        set { m_sparkleTexture = value; }
    }
    
    public GenericResourceBinding<TileGrooveLines> grooveLines
    {
        get { return m_grooveLines; }
        set { m_grooveLines = value; }
    }
    
    public Color incorrectTint
    {
        get { return m_incorrectTint; } 
        set { m_incorrectTint = value; }
    }
    
    public Color addColour
    {
        get { return m_addColour; } 
        set { m_addColour = value; }
    }
    
    public Color sparkleTint
    {
        get { return m_sparkleTint; } 
        set { m_sparkleTint = value; }
    }
    
    public float sparkleScale
    {
        get { return m_sparkleScale; } 
        set { m_sparkleScale = value; }
    }
    
    public bool sparkleAdditive
    {
        get { return m_sparkleAdditive; } 
        set { m_sparkleAdditive = value; }
    }
    
    public bool sparkleOnlyCorrect
    {
        get { return m_sparkleOnlyCorrect; } 
        set { m_sparkleOnlyCorrect = value; }
    }
    
    public int numRows
    {
        get { return m_numRows; } 
        set { m_numRows = value; }
    }
    
    
    // dimension properties
    public override int width { get { return correctGroove.resource.texture.width; } }
    /// <summary>
    /// Both dimensions come from the correct groove texture, so correctGroove must be loaded before
    /// either is read.
    /// </summary>
    public override int height { get { return correctGroove.resource.texture.height; } }
    /// <summary>
    /// The last dim level applied. Instantiate resets it to 1 directly, without recolouring any
    /// material.
    /// </summary>
    private float m_dimCorrect = 1.0f;
    /// <summary>
    /// A runtime-only value that is kept out of XML serialization. The setter indexes both material
    /// arrays, so it must not be used before Instantiate.
    /// </summary>
    [XmlIgnore]
    public override float dimCorrect
    {
        get { return m_dimCorrect; }
        set { m_dimCorrect = value; set_dim_colours(value); }
    }
    #endregion

    #region lifetime
    /// <summary>
    /// Materials are created before sparkles. The dim level is reset without calling
    /// set_dim_colours, so the correct bracket and groove materials keep the white they were given
    /// at creation.
    /// </summary>
    protected override void Instantiate()
    {
        base.Instantiate();
        create_materials();
        create_sparkles();
        m_dimCorrect = 1.0f;
    }
    
    /// <summary>
    /// Undoes Instantiate in reverse order: sparkles first, then materials, then the base class.
    /// </summary>
    protected override void Retire()
    {
        release_sparkles();
        release_materials();
        base.Retire();
    }
    #endregion 

    #region Resource
    /// <summary>
    /// Base bindings come first, then every texture binding plus grooveLines, including all six
    /// rows regardless of numRows.
    /// </summary>
    public override void ForEachResourceBinding(Resource.BindingAction action)
    {
        base.ForEachResourceBinding(action);
        
        action(m_tilePiece);
        action(m_incorrectTilePiece);
        
        action(m_row1Bracket);
        action(m_row2Bracket);
        action(m_row3Bracket);
        action(m_row4Bracket);
        action(m_row5Bracket);
        action(m_row6Bracket);
        action(m_selectedBracket);
        action(m_mutedBracket);
        
        action(m_correctGroove);
        action(m_mutedGroove);
        
        action(m_sparkleTexture);
        action(m_grooveLines);
    }
    #endregion

    #region creation and destruction
    
    // materials
    [NonSerialized]
    private Material m_tileMateral;
    /// <summary>
    /// Returned for any state with the INCORRECT bit set; dimming never changes its colour.
    /// </summary>
    [NonSerialized]
    private Material m_incorrectTileMateral;
    /// <summary>
    /// Indexed as [BracketType][row], 4 by MAX_ROWS. The SELECTED and MUTED arrays hold one shared
    /// material in all six slots. The CORRECT and INCORRECT arrays hold a separate material for
    /// each row texture, or null where a row has none.
    /// </summary>
    [NonSerialized]
    private Material[][] m_bracketMaterials;
    // no "Correct" bracket mat as it uses the tile material now
    [NonSerialized]
    private Material[] m_grooveMaterials;

    
    /// <summary>
    /// Tile materials are fetched only for bound resources. The bracket and groove arrays are
    /// always allocated, even when every texture is missing, so later lookups index real arrays.
    /// </summary>
    private void create_materials()
    {
        if (tilePiece.resource != null)
        {
            m_tileMateral = MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, tilePiece.resource.texture);
        }
        
        if (incorrectTilePiece.resource != null)
        {
            m_incorrectTileMateral = MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, incorrectTilePiece.resource.texture);
        }
        
        create_bracket_materials();
        create_groove_materials();
    }
    
    private void create_groove_materials()
    {
        // Allocated before any check, so all three slots exist and stay null for missing textures.
        m_grooveMaterials = new Material[(int)GrooveType.NUM_GROOVE_TYPES];
        
        // careful, contains repetition
        if (correctGroove.resource != null)
        {
            // The correct groove uses the COLOUR_FX shader, starts white (undimmed) and receives
            // the AddColour input.
            Material correctMat = MaterialLibrary.Instance.GetMaterial(MaterialName.COLOUR_FX, correctGroove.resource.texture);
            correctMat.color = Color.white;
            correctMat.SetColor("AddColour", addColour);
            
            // The incorrect groove is constructed from the correct one rather than fetched, then
            // tinted. It therefore exists only when the correct groove does, and it is never
            // handed back to the library.
            Material incorrectMat = new Material( correctMat );
            incorrectMat.color = incorrectTint;
            
            m_grooveMaterials[(int)GrooveType.CORRECT] = correctMat;
            m_grooveMaterials[(int)GrooveType.INCORRECT] = incorrectMat;
        }
        
        if (mutedGroove.resource != null)
        {
            // The muted groove is a plain SIMPLE material, so dimming and blendRange leave it
            // alone.
            m_grooveMaterials[(int)GrooveType.MUTED] =  MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, mutedGroove.resource.texture);
        }
    }
    
    private void create_bracket_materials()
    {
        int numbrackets = (int)BracketType.NUM_BRACKET_TYPES;
        // One row array for each bracket kind, filled below.
        m_bracketMaterials = new Material[numbrackets][];
        
        // Create and store the mats for the selected, muted and correct
        Material selectedMat = null;
        // Fetched once here and shared across all rows, so release_materials releases it once.
        if (selectedBracket.resource != null)
        {
            selectedMat = MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, selectedBracket.resource.texture);
        }
        Material mutedMat    = null;
        if (mutedBracket.resource != null)
        {
            mutedMat  = MaterialLibrary.Instance.GetMaterial(MaterialName.SIMPLE, mutedBracket.resource.texture);
        }
        // Slot i holds the texture of row i+1, or null. release_materials rebuilds the same array
        // to find its release keys.
        Texture[] brackets   = get_bracket_textures();
        
        for(int i = 0; i < numbrackets; ++i)
        {
            m_bracketMaterials[i] = new Material[MAX_ROWS];
        }
        
        // create the plain mats, repeating through all the diff textures
        for(int i = 0; i < MAX_ROWS; ++i)
        {
            m_bracketMaterials[(int)BracketType.SELECTED][i] = selectedMat; // no hard copy as it will never change color
            m_bracketMaterials[(int)BracketType.MUTED][i] = mutedMat; // no hard copy as it will never change color
            
            // Rows without a texture leave their CORRECT and INCORRECT slots null, and GetMaterial
            // returns that null as is.
            if(brackets[i] != null)
            {
                // Each row's correct bracket comes from the SPECIAL_FX_A shader and is set up
                // white with AddColour, like the correct groove.
                Material correctMat = MaterialLibrary.Instance.GetMaterial(MaterialName.SPECIAL_FX_A, brackets[i]);
                correctMat.color = Color.white;
                correctMat.SetColor("AddColour", addColour );
                
                // Same constructed-and-tinted pattern as the incorrect groove; only correctMat
                // goes back to the library later.
                Material incorrectMat = new Material( correctMat );
                incorrectMat.color = incorrectTint;
                
                m_bracketMaterials[(int)BracketType.CORRECT][i] = correctMat;
                m_bracketMaterials[(int)BracketType.INCORRECT][i] = incorrectMat;
            }
        }
    }
    
    /// <summary>
    /// Releases exactly what the create methods fetched, each with its original name and texture:
    /// the muted and correct grooves, each row's correct bracket, the shared muted and selected
    /// brackets once each, and then the two tiles. Materials constructed from another material are
    /// dropped without a library release.
    /// </summary>
    private void release_materials()
    {
        // be careful we double up on non correct mats, not a 2d array per say
        if (m_grooveMaterials[(int)GrooveType.MUTED] != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, mutedGroove.resource.texture);
        }

        if (m_grooveMaterials[(int)GrooveType.CORRECT] != null) // extra release will clean up all the textures (incorrect is a copy)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.COLOUR_FX, correctGroove.resource.texture);
        }

        // After this, blendRange and dimCorrect need a fresh Instantiate, since both index this
        // array.
        m_grooveMaterials = null;
        
        Texture[] brackets   = get_bracket_textures();
        for(int i = 0; i < MAX_ROWS; ++i)
        {
            if(m_bracketMaterials[(int)BracketType.CORRECT][i] != null)
            {
                MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SPECIAL_FX_A, brackets[i]);
            }
        }
        
        // Checking slot 0 is enough, because every row slot holds the same shared material.
        if (m_bracketMaterials[(int)BracketType.MUTED][0] != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, mutedBracket.resource.texture);
        }

        if (m_bracketMaterials[(int)BracketType.SELECTED][0] != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, selectedBracket.resource.texture);
        }
        
        if (m_incorrectTileMateral != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, incorrectTilePiece.resource.texture);
        }
        
        if (m_tileMateral != null)
        {
            MaterialLibrary.Instance.ReleaseMaterial(MaterialName.SIMPLE, tilePiece.resource.texture);
        }
    }
    #endregion

    #region sparkles
    [NonSerialized]
    [XmlIgnore]
    private Sparkle[] m_sparkles;
    
    [XmlIgnore]
    public Sparkle[] sparkles { get { return m_sparkles; }}
    
    /// <summary>
    /// The sparkle count follows numRows, not MAX_ROWS; for example, the default of 4 gives four
    /// sparkles with identical settings.
    /// </summary>
    private void create_sparkles()
    {
        m_sparkles = new Sparkle[numRows]; // Always the rows as the breakpoints themselves are unchanged between patterns, so to is the size of displayed tileset
        for(int i = 0; i < numRows; ++i)
        {
            m_sparkles[i] = new Sparkle(sparkleTexture.resource.texture, sparkleTint, sparkleScale, sparkleAdditive, sparkleOnlyCorrect);

        }

    }

    /// <summary>
    /// Disposes each sparkle before dropping the array. The array must exist, so this relies on
    /// create_sparkles having run.
    /// </summary>
    private void release_sparkles()
    {
        foreach(Sparkle spark in m_sparkles)
        {
            spark.Dispose();
        }

        m_sparkles = null;
    }
    #endregion
    
    #region xrange 
    /// <summary>
    /// Write-only. Converts both components from screen width to the clamped device width, shifts
    /// them by the device X offset, and pushes the pair into the correct and incorrect groove and
    /// bracket materials under MAGIC_X_RANGE. For example, x = 400 with clampWidth 960, width 1920
    /// and offset 0 gives 400 × 0.5 + 0 = 200.
    /// </summary>
    public Vector2 blendRange
    {
        set
        {
            Vector2 blendRange = value;
            blendRange.m_x = (blendRange.x * ((float)Screen.clampWidth/(float)Screen.width) ) + Screen.offsetDevice.X; // this will account for mutliple platforms and their resolutions
            blendRange.m_y = (blendRange.y * ((float)Screen.clampWidth/(float)Screen.width) ) + Screen.offsetDevice.X;
            
            if (m_grooveMaterials[(int)GrooveType.INCORRECT] != null)
            {
                m_grooveMaterials[(int)GrooveType.INCORRECT].SetFloats(MAGIC_X_RANGE, blendRange.floats); // they should all contain the correct xRange in the materials
            }
            if (m_grooveMaterials[(int)GrooveType.CORRECT] != null)
            {
                m_grooveMaterials[(int)GrooveType.CORRECT].SetFloats(MAGIC_X_RANGE, blendRange.floats); // they should all contain the correct xRange in the materials
            }

            // Rows without a texture have null slots and are skipped; the SIMPLE selected and
            // muted brackets never receive the range.
            for(int i = 0; i < MAX_ROWS; ++i)
            {
                // should use the same range as they can an will only ever imp the same fx mats
                if(m_bracketMaterials[(int)BracketType.INCORRECT][i] != null)
                {
                    m_bracketMaterials[(int)BracketType.INCORRECT][i].SetFloats(MAGIC_X_RANGE, blendRange.floats);
                }
                if(m_bracketMaterials[(int)BracketType.CORRECT][i] != null)
                {
                    m_bracketMaterials[(int)BracketType.CORRECT][i].SetFloats(MAGIC_X_RANGE, blendRange.floats);
                }
            }
        }
    }
    #endregion

    #region MaterialHandling
    /// <summary>
    /// Returns one texture per bracket row, in row order, with null where a row binding has no
    /// resource.
    /// </summary>
    private Texture[] get_bracket_textures()
    {
        Texture[] retVal = new Texture[MAX_ROWS];
        // We can not simply return the pattern grooveLines.rowBrackets as it only cares about setBrackets - 
        // - and we need the *correct for the current Tileset
        
        for (int i = 0; i < MAX_ROWS; ++i)
        {
            switch(i)
            {
                case 0:
                    if (row1Bracket.resource != null)
                    {
                        retVal[i] = row1Bracket.resource.texture;
                    }
                    break;
                case 1:
                    if (row2Bracket.resource != null)
                    {
                        retVal[i] = row2Bracket.resource.texture;
                    }
                    break;
                case 2:
                    if (row3Bracket.resource != null)
                    {
                        retVal[i] = row3Bracket.resource.texture;
                    }
                    break;
                case 3:
                    if (row4Bracket.resource != null)
                    {
                        retVal[i] = row4Bracket.resource.texture;
                    }
                    break;
                case 4:
                    if (row5Bracket.resource != null)
                    {
                        retVal[i] = row5Bracket.resource.texture;
                    }
                    break;
                case 5:
                    if (row6Bracket.resource != null)
                    {
                        retVal[i] = row6Bracket.resource.texture;
                    }
                    break;
                default:
                    break;
            }
        }
        
        return retVal;
    }
    
    /// <summary>
    /// Returns null for an unmatched type or for a material that was never created. For BRACKET,
    /// rowNo must be 0 to MAX_ROWS-1 or the array index throws; TILE and GROOVE ignore rowNo. For
    /// example, state 6 (MUTED|INCORRECT) with row 2 gives the shared muted bracket for BRACKET,
    /// the muted groove for GROOVE and the incorrect tile for TILE.
    /// </summary>
    public Material GetMaterial(MaterialType type, ePieceState state, int rowNo)
    {
        Material retVal = null;
        switch(type)
        {
            case MaterialType.TILE:
            {
                // Only the INCORRECT bit matters for tiles, so selected and muted pieces draw the
                // same tile as normal ones.
                if ((state & ePieceState.INCORRECT) == ePieceState.INCORRECT)
                {
                    retVal = m_incorrectTileMateral;
                }
                else
                {
                    retVal = m_tileMateral;
                }

                break;
            }
            case MaterialType.BRACKET:
            {
                var bracketType = get_bracket_type(state);
                retVal = m_bracketMaterials[(int)bracketType][rowNo];
                break;
            }
            case MaterialType.GROOVE:
            {
                var grooveType = get_groove_type(state);
                retVal = m_grooveMaterials[(int)grooveType];
                break;
            }
        }
        
        
        
        return retVal;
    }
    
    /// <summary>
    /// Precedence runs SELECTED, then MUTED, then INCORRECT, with CORRECT when none of those bits
    /// is set. For example, 5 (SELECTED|INCORRECT) yields SELECTED, so the selected bracket hides
    /// incorrectness.
    /// </summary>
    private static BracketType get_bracket_type(ePieceState state)
    {
        bool SELE = ((state & ePieceState.SELECTED) == ePieceState.SELECTED);
        bool MUTE = ((state & ePieceState.MUTED) == ePieceState.MUTED);
        bool INCO = ((state & ePieceState.INCORRECT) == ePieceState.INCORRECT);

        BracketType retVal = BracketType.CORRECT;
        if (SELE)
        {
            retVal = BracketType.SELECTED;
        }
        else
        if (MUTE)
        {
            retVal = BracketType.MUTED;
        }
        else
        if (INCO)
        {
            retVal = BracketType.INCORRECT;
        }

        return retVal;
    }
    /// <summary>
    /// Ignores SELECTED, and MUTED outranks INCORRECT: 5 (SELECTED|INCORRECT) gives INCORRECT,
    /// while 6 gives MUTED.
    /// </summary>
    private static GrooveType get_groove_type(ePieceState state)
    {
        GrooveType retVal = GrooveType.CORRECT;
        
        bool MUTE = ((state & ePieceState.MUTED) == ePieceState.MUTED);
        bool INCO = ((state & ePieceState.INCORRECT) == ePieceState.INCORRECT);

        if (MUTE)
        {
            retVal = GrooveType.MUTED;
        }
        else
        if (INCO)
        {
            retVal = GrooveType.INCORRECT;
        }
        return retVal;
    }
    #endregion
    
    #region Scissor
    /// <summary>
    /// Null checks at every level let this run before Instantiate without effect. The shared
    /// selected and muted bracket materials are visited once per row and simply receive the same
    /// rectangle six times.
    /// </summary>
    public override void SetScissor(int x, int y, int width, int height)
    {
        Rectangle scissor = new Rectangle(x, y, width, height);
        if (m_tileMateral != null)
        {
            m_tileMateral.scissor = true;
            m_tileMateral.scissorRectangle = scissor;
        }
        if (m_incorrectTileMateral != null)
        {
            m_incorrectTileMateral.scissor = true;
            m_incorrectTileMateral.scissorRectangle = scissor;
        }
        if (m_bracketMaterials != null)
        {
            for (int i = 0; i < m_bracketMaterials.Length; ++i)
            {
                if (m_bracketMaterials[i] != null)
                {
                    for (int j = 0; j < m_bracketMaterials[i].Length; ++j)
                    {
                        Material material = m_bracketMaterials[i][j];
                        if (material != null)
                        {
                            material.scissor = true;
                            material.scissorRectangle = scissor;
                        }
                    }
                }
            }
        }
        if (m_grooveMaterials != null)
        {
            for (int i = 0; i < m_grooveMaterials.Length; ++i)
            {
                Material material = m_grooveMaterials[i];
                if (material != null)
                {
                    material.scissor = true;
                    material.scissorRectangle = scissor;
                }
            }
        }
    }
    
    /// <summary>
    /// Leaves each rectangle in place and only switches clipping off.
    /// </summary>
    public override void ClearScissor()
    {
        if (m_tileMateral != null)
        {
            m_tileMateral.scissor = false;
        }
        if (m_incorrectTileMateral != null)
        {
            m_incorrectTileMateral.scissor = false;
        }
        if (m_bracketMaterials != null)
        {
            for (int i = 0; i < m_bracketMaterials.Length; ++i)
            {
                if (m_bracketMaterials[i] != null)
                {
                    for (int j = 0; j < m_bracketMaterials[i].Length; ++j)
                    {
                        Material material = m_bracketMaterials[i][j];
                        if (material != null)
                        {
                            material.scissor = false;
                        }
                    }
                }
            }
        }
        if (m_grooveMaterials != null)
        {
            for (int i = 0; i < m_grooveMaterials.Length; ++i)
            {
                Material material = m_grooveMaterials[i];
                if (material != null)
                {
                    material.scissor = false;
                }
            }
        }
    }
    #endregion

    #region dimming
    /// <summary>
    /// Sets an opaque grey of the given level on the tile, the correct groove and each correct
    /// bracket; for example, 0.5 gives the colour (0.5, 0.5, 0.5, 1). The incorrect, muted and
    /// selected materials keep their own colours. Both material arrays must exist.
    /// </summary>
    private void set_dim_colours(float dimVal)
    {
        Color dimCol = new Color(dimVal,dimVal,dimVal,1.0f); // trust if alpha is at 1 in materials
        if (m_tileMateral != null)
        {
            m_tileMateral.color=dimCol;
        }
        
        if (m_grooveMaterials[(int)GrooveType.CORRECT] != null)
        {
            m_grooveMaterials[(int)GrooveType.CORRECT].color=dimCol;
        }
        
        Material[] correctBrackets = m_bracketMaterials[(int)BracketType.CORRECT];
        foreach(Material bracketMat in correctBrackets)
        {
            if(bracketMat != null)
            {
                bracketMat.color=dimCol;
            }
        }
    }
    #endregion

    // IGameXml
    #region ReadXML
    public override void ReadXML(GameXmlReader reader)
    {
        // base values
        base.ReadXML(reader);

        // Each value is read under the element name of its property, after the base class has read
        // its own values.
        tilePiece = reader.ParseCustom<GenericResourceBinding<TextureResource>>("tilePiece");
        incorrectTilePiece = reader.ParseCustom<GenericResourceBinding<TextureResource>>("incorrectTilePiece");
        
        row1Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row1Bracket");
        row2Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row2Bracket");
        row3Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row3Bracket");
        row4Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row4Bracket");
        row5Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row5Bracket");
        row6Bracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("row6Bracket");
        selectedBracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("selectedBracket");
        mutedBracket = reader.ParseCustom<GenericResourceBinding<TextureResource>>("mutedBracket");
        
        correctGroove = reader.ParseCustom<GenericResourceBinding<TextureResource>>("correctGroove");
        mutedGroove = reader.ParseCustom<GenericResourceBinding<TextureResource>>("mutedGroove");
        
        sparkleTexture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("sparkleTexture");
        
        grooveLines = reader.ParseCustom<GenericResourceBinding<TileGrooveLines>>("grooveLines");
        
        // Colours are read through the IGameXml reader and numbers through the typed parsers. None
        // of these values reach a material or sparkle until the next Instantiate.
        incorrectTint = reader.ParseIGameXml<Color>("incorrectTint");
        addColour = reader.ParseIGameXml<Color>("addColour");
        
        sparkleTint = reader.ParseIGameXml<Color>("sparkleTint");
        
        sparkleScale = reader.ParseSingle("sparkleScale");
        sparkleAdditive = reader.ParseBoolean("sparkleAdditive");
        sparkleOnlyCorrect = reader.ParseBoolean("sparkleOnlyCorrect");
        
        numRows = reader.ParseInt32("numRows");
    }
    #endregion
}
