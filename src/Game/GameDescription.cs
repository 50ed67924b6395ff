/*
 * Top-level game resource read from XML that holds binding lists for fonts, tile sets, screens,
 * skins, levels and high score tables, plus game-wide settings such as hint rules and device
 * widths. ReadXML lets the base class read its own data, then fills every property from the
 * element of the same name. ForEachResourceBinding hands each binding to a caller's action so they
 * can be resolved together. ForEachContainedResource instead visits the preload and sound effect
 * objects held directly by this object.
 */
using System;
using UnityShim;

[Serializable()]
public class GameDescription : Resource, IGameXml
{
    public GenericResourceBindings<FontResource> fonts
    {
        get { return m_fonts; }
        set { m_fonts = value; }
    }

    public GenericResourceBindings<TileSet> tileSets
    {
        get { return m_tileSets; }
        set { m_tileSets = value; }
    }

    public GenericResourceBindings<TileSetNew> newTileSets
    {
        get { return m_newTileSets; }
        set { m_newTileSets = value; }
    }

    public GenericResourceBindings<GUIScreen> screens
    {
        get { return m_screens; }
        set { m_screens = value; }
    }

    public GenericResourceBindings<GameSkinDescription> skins
    {
        get { return m_skins; }
        set { m_skins = value; }
    }

    public GenericResourceBindings<MiniWins> miniWins
    {
        get { return m_miniWins; }
        set { m_miniWins = value; }
    }

    public GenericResourceBindings<LevelDescription2> levels
    {
        get { return m_levels; }
        set { m_levels = value; }
    }

    public GenericResourceBinding<GUIScreen> initialScreen
    {
        get { return m_initialScreen; }
        set { m_initialScreen = value; }
    }

    public int initialLevelsUnlocked
    {
        get { return m_initialLevelsUnlocked; }
        set { m_initialLevelsUnlocked = value; }
    }

    public GenericResourceBindings<HighScoreTable> highScoreTables
    {
        get { return m_highScoreTables; }
        set { m_highScoreTables = value; }
    }

    public Preloads preloadResources
    {
        get { return m_preloadResources; }
        set { m_preloadResources = value; }
    }


    public bool cheatsEnabled
    {
        get { return m_cheatsEnabled; }
        set { m_cheatsEnabled = value; }
    }


    public string highScoreIconGUIControl
    {
        get { return m_highScoreIconGUIControl; }
        set { m_highScoreIconGUIControl = value; }
    }


    public int hintPenalty
    {
        get { return m_hintPenalty; }
        set { m_hintPenalty = value; }
    }


    public int hintsPerLevel
    {
        get { return m_hintsPerLevel; }
        set { m_hintsPerLevel = value; }
    }


    public int nativeDeviceWidth
    {
        get { return m_nativeDeviceWidth; }
        set { m_nativeDeviceWidth = value; }
    }


    public int sourceTextureWidth 
    { 
        get { return m_sourceTextureWidth;  } 
        set{ m_sourceTextureWidth = value; } 
    }

    public SFX soundEffects
    {
        get { return m_soundEffects; }
        set { m_soundEffects = value; }
    }

    GenericResourceBindings<FontResource> m_fonts = new GenericResourceBindings<FontResource>();
    GenericResourceBindings<TileSet> m_tileSets = new GenericResourceBindings<TileSet>();
    GenericResourceBindings<TileSetNew> m_newTileSets = new GenericResourceBindings<TileSetNew>();
    GenericResourceBindings<GUIScreen> m_screens = new GenericResourceBindings<GUIScreen>();
    /// <summary>
    /// Unlike the other binding lists, m_skins and m_levels start null and get values only from
    /// ReadXML or their setters.
    /// </summary>
    GenericResourceBindings<GameSkinDescription> m_skins;
    GenericResourceBindings<MiniWins> m_miniWins = new GenericResourceBindings<MiniWins>();
    GenericResourceBindings<LevelDescription2> m_levels;
    /// <summary>
    /// The initial screen is a single binding, while the full set of screens sits in m_screens.
    /// </summary>
    GenericResourceBinding<GUIScreen> m_initialScreen = new GenericResourceBinding<GUIScreen>();
    int m_initialLevelsUnlocked;
    GenericResourceBindings<HighScoreTable> m_highScoreTables = new GenericResourceBindings<HighScoreTable>();
    Preloads m_preloadResources = new Preloads();
    bool m_cheatsEnabled = false;
    string m_highScoreIconGUIControl = "Tile";
    /// <summary>
    /// These defaults (penalty 10, 4 hints per level, both widths 1920) hold only until ReadXML
    /// replaces them with parsed values.
    /// </summary>
    int m_hintPenalty = 10;
    int m_hintsPerLevel = 4;
    int m_nativeDeviceWidth = 1920;
    int m_sourceTextureWidth = 1920;
    SFX m_soundEffects = new SFX();

    public override void ForEachResourceBinding(BindingAction action)
    {
        // Base bindings go first, then each binding list and the single initial screen binding;
        // m_skins and m_levels reach the action as null if nothing has assigned them yet.
        base.ForEachResourceBinding(action);
        action(m_fonts);
        action(m_tileSets);
        action(m_newTileSets);
        action(m_screens);
        action(m_skins);
        action(m_miniWins);
        action(m_levels);
        action(m_initialScreen);
        action(m_highScoreTables);
    }

    /// <summary>
    /// Preloads and sound effects are held directly as resources rather than through bindings, so
    /// they go to this visitor and not to ForEachResourceBinding.
    /// </summary>
    public override void ForEachContainedResource(ResourceAction action)
    {
        base.ForEachContainedResource(action);

        // Skipped when null, since the setters accept any value.
        if(m_preloadResources != null)
        {
            action(m_preloadResources);
        }
        if (m_soundEffects != null)
        {
            action(m_soundEffects);
        }
    }

    #region IGameXml Methods
    public override void ReadXML(GameXmlReader reader)
    {
        // Base data is read first; each following line replaces its field with what the reader
        // parses for that element name, so changing an element string changes which XML element
        // feeds the property.
        base.ReadXML(reader);
        fonts = reader.ParseCustom<GenericResourceBindings<FontResource>>("fonts");
        tileSets = reader.ParseCustom<GenericResourceBindings<TileSet>>("tileSets");
        newTileSets = reader.ParseCustom<GenericResourceBindings<TileSetNew>>("newTileSets");
        screens = reader.ParseCustom<GenericResourceBindings<GUIScreen>>("screens");
        skins = reader.ParseCustom<GenericResourceBindings<GameSkinDescription>>("skins");
        miniWins = reader.ParseCustom<GenericResourceBindings<MiniWins>>("miniWins");
        levels = reader.ParseCustom<GenericResourceBindings<LevelDescription2>>("levels");
        initialScreen = reader.ParseCustom<GenericResourceBinding<GUIScreen>>("initialScreen");
        initialLevelsUnlocked = reader.ParseInt32("initialLevelsUnlocked");
        highScoreTables = reader.ParseCustom<GenericResourceBindings<HighScoreTable>>("highScoreTables");
        // Preloads and sound effects are parsed as nested IGameXml objects, not as bindings.
        preloadResources = reader.ParseIGameXml<Preloads>("preloadResources");
        cheatsEnabled = reader.ParseBoolean("cheatsEnabled");
        highScoreIconGUIControl = reader.ParseString("highScoreIconGUIControl");
        hintPenalty = reader.ParseInt32("hintPenalty");
        hintsPerLevel = reader.ParseInt32("hintsPerLevel");
        nativeDeviceWidth = reader.ParseInt32("nativeDeviceWidth");
        sourceTextureWidth = reader.ParseInt32("sourceTextureWidth");
        soundEffects = reader.ParseIGameXml<SFX>("soundEffects");
    }
    #endregion
}
