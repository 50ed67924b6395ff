/*
 * Per-level resource read from XML that pairs content bindings (tile set, skin, game and remix
 * screens, images, MIDI file, sound font, mini wins) with level rules and saved progress. The
 * progress fields hold board and remix layouts as strings, remix mute states, medal times,
 * personal best, win flag, play time and remaining hints. ReadXML lets the base class read first,
 * then assigns every property from the element whose name matches it. ForEachResourceBinding
 * passes each binding to a caller's action for resolution.
 */
using System;
using UnityShim;

[Serializable()]
public class LevelDescription2 : Resource, IGameXml
{
    public GenericResourceBinding<TileSetBase> tileSet
    {
        get { return m_tileSet; }
        set { m_tileSet = value; }
    }

    /// <summary>
    /// The skin bound here is the GameSkinDescription whose play head texture and tint MusicBoard
    /// reads.
    /// </summary>
    public GenericResourceBinding<GameSkinDescription> gameskin
    {
        get { return m_gameskin; }
        set { m_gameskin = value; }
    }

    public GenericResourceBinding<GUIScreen> gameScreen
    {
        get { return m_gameScreen; }
        set { m_gameScreen = value; }
    }

    public GenericResourceBinding<GUIScreen> remixScreen
    {
        get { return m_remixScreen; }
        set { m_remixScreen = value; }
    }

    public GenericResourceBinding<TextureResource> backgroundImage
    {
        get { return m_backgroundImage; }
        set { m_backgroundImage = value; }
    }

    public string backgroundGUIControl
    {
        get { return m_backgroundGUIControl; }
        set { m_backgroundGUIControl = value; }
    }

    public GenericResourceBinding<MidiResource> midiFile
    {
        get { return m_midiFile; }
        set { m_midiFile = value; }
    }

    public GenericResourceBinding<SoundFontResource> soundFont
    {
        get { return m_soundFont; }
        set { m_soundFont = value; }
    }

    public GenericResourceBinding<TextureResource> iconImage
    {
        get { return m_iconImage; }
        set { m_iconImage = value; }
    }

    public GenericResourceBinding<MiniWins> miniWins
    {
        get { return m_miniWins; }
        set { m_miniWins = value; }
    }

    /// <summary>
    /// This public property keeps the m_ prefix and is backed by m_m_StartBar; ReadXML uses the
    /// property name as the element name, so the two must change together.
    /// </summary>
    public int m_StartBar
    {
        get { return m_m_StartBar; }
        set { m_m_StartBar = value; }
    }

    public int m_maxSoundsForBar
    {
        get { return m_m_maxSoundsForBar; }
        set { m_m_maxSoundsForBar = value; }
    }

    public bool m_MuteIncorrectTiles
    {
        get { return m_m_MuteIncorrectTiles; }
        set { m_m_MuteIncorrectTiles = value; }
    }

    public int CELL_BORDER_X
    {
        get { return m_CELL_BORDER_X; }
        set { m_CELL_BORDER_X = value; }
    }

    public int CELL_BORDER_Y
    {
        get { return m_CELL_BORDER_Y; }
        set { m_CELL_BORDER_Y = value; }
    }

    public string INITIAL_BOARD_LAYOUT
    {
        get { return m_INITIAL_BOARD_LAYOUT; }
        set { m_INITIAL_BOARD_LAYOUT = value; }
    }

    public string CURRENT_BOARD_LAYOUT
    {
        get { return m_CURRENT_BOARD_LAYOUT; }
        set { m_CURRENT_BOARD_LAYOUT = value; }
    }

    public string CURRENT_REMIX_LAYOUT
    {
        get { return m_CURRENT_REMIX_LAYOUT; }
        set { m_CURRENT_REMIX_LAYOUT = value; }
    }

    public uint REMIX_MUTE_LIGHT_STATE
    {
        get { return m_REMIX_MUTE_LIGHT_STATE; }
        set { m_REMIX_MUTE_LIGHT_STATE = value; }
    }

    public string REMIX_MUTE_PIECE_STATE
    {
        get { return m_REMIX_MUTE_PIECE_STATE; }
        set { m_REMIX_MUTE_PIECE_STATE = value; }
    }

    public float bronzeTime
    {
        get { return m_bronzeTime; }
        set { m_bronzeTime = value; }
    }

    public float silverTime
    {
        get { return m_silverTime; }
        set { m_silverTime = value; }
    }

    public float goldTime
    {
        get { return m_goldTime; }
        set { m_goldTime = value; }
    }

    public float personalBest
    {
        get { return m_personalBest; }
        set { m_personalBest = value; }
    }

    public bool isWon
    {
        get { return m_isWon; }
        set { m_isWon = value; }
    }

    public float gameTime
    {
        get { return m_gameTime; }
        set { m_gameTime = value; }
    }

    public int hintsRemaining
    {
        get { return m_hintsRemaining; }
        set { m_hintsRemaining = value; }
    }

    GenericResourceBinding<TileSetBase> m_tileSet = new GenericResourceBinding<TileSetBase>();
    /// <summary>
    /// m_gameskin, m_midiFile and m_soundFont have no initializer, so they stay null until ReadXML
    /// or a setter runs, unlike the other bindings, which start as empty instances.
    /// </summary>
    GenericResourceBinding<GameSkinDescription> m_gameskin;
    GenericResourceBinding<GUIScreen> m_gameScreen = new GenericResourceBinding<GUIScreen>();
    GenericResourceBinding<GUIScreen> m_remixScreen = new GenericResourceBinding<GUIScreen>();
    GenericResourceBinding<TextureResource> m_backgroundImage = new GenericResourceBinding<TextureResource>();
    string m_backgroundGUIControl = "background_pic";
    GenericResourceBinding<MidiResource> m_midiFile;
    GenericResourceBinding<SoundFontResource> m_soundFont;
    GenericResourceBinding<TextureResource> m_iconImage = new GenericResourceBinding<TextureResource>();
    GenericResourceBinding<MiniWins> m_miniWins = new GenericResourceBinding<MiniWins>();
    int m_m_StartBar;
    int m_m_maxSoundsForBar;
    bool m_m_MuteIncorrectTiles;
    int m_CELL_BORDER_X;
    int m_CELL_BORDER_Y;
    string m_INITIAL_BOARD_LAYOUT;
    /// <summary>
    /// Layout and mute-piece strings start empty and the mute light state starts at 0, so a
    /// description that has not been read carries no stored board, remix or mute state.
    /// </summary>
    string m_CURRENT_BOARD_LAYOUT = string.Empty;
    string m_CURRENT_REMIX_LAYOUT = string.Empty;
    /// <summary>
    /// Stored as uint and parsed with ParseUInt32, so negative values cannot be held.
    /// </summary>
    uint m_REMIX_MUTE_LIGHT_STATE = 0;
    string m_REMIX_MUTE_PIECE_STATE = string.Empty;

    float m_bronzeTime;
    float m_silverTime;
    float m_goldTime;
    /// <summary>
    /// float.MaxValue marks that no best has been recorded: any finished time compares lower, for
    /// example 42.5 &lt; MaxValue.
    /// </summary>
    public const float INVALID_PERSONAL_BEST = float.MaxValue;
    float m_personalBest = INVALID_PERSONAL_BEST;
    bool m_isWon = false;
    float m_gameTime;
    /// <summary>
    /// Starts at 0 rather than at GameDescription.hintsPerLevel; whatever ReadXML parses replaces
    /// it.
    /// </summary>
    int m_hintsRemaining = 0;

    public override void ForEachResourceBinding(BindingAction action)
    {
        // Base bindings come first, then all nine of this class's bindings; the three without
        // initializers reach the action as null until assigned.
        base.ForEachResourceBinding(action);
        action(m_tileSet);
        action(m_gameskin);
        action(m_gameScreen);
        action(m_remixScreen);
        action(m_backgroundImage);
        action(m_midiFile);
        action(m_soundFont);
        action(m_iconImage);
        action(m_miniWins);
    }

    #region IGameXml Methods
    public override void ReadXML(GameXmlReader reader)
    {
        // Base data is read first, and each line overwrites its field with the parsed value, so
        // the initializer defaults above do not survive a ReadXML call.
        base.ReadXML(reader);
        tileSet = reader.ParseCustom<GenericResourceBinding<TileSetBase>>("tileSet");
        gameskin = reader.ParseCustom<GenericResourceBinding<GameSkinDescription>>("gameskin");
        gameScreen = reader.ParseCustom<GenericResourceBinding<GUIScreen>>("gameScreen");
        remixScreen = reader.ParseCustom<GenericResourceBinding<GUIScreen>>("remixScreen");
        backgroundImage = reader.ParseCustom<GenericResourceBinding<TextureResource>>("backgroundImage");
        backgroundGUIControl = reader.ParseString("backgroundGUIControl");
        midiFile = reader.ParseCustom<GenericResourceBinding<MidiResource>>("midiFile");
        soundFont = reader.ParseCustom<GenericResourceBinding<SoundFontResource>>("soundFont");
        iconImage = reader.ParseCustom<GenericResourceBinding<TextureResource>>("iconImage");
        miniWins = reader.ParseCustom<GenericResourceBinding<MiniWins>>("miniWins");
        // These element names start with m_ because they match the property names exactly.
        m_StartBar = reader.ParseInt32("m_StartBar");
        m_maxSoundsForBar = reader.ParseInt32("m_maxSoundsForBar");
        m_MuteIncorrectTiles = reader.ParseBoolean("m_MuteIncorrectTiles");
        // The cell border values are plain integers copied from XML, and nothing here checks their
        // range.
        CELL_BORDER_X = reader.ParseInt32("CELL_BORDER_X");
        CELL_BORDER_Y = reader.ParseInt32("CELL_BORDER_Y");
        INITIAL_BOARD_LAYOUT = reader.ParseString("INITIAL_BOARD_LAYOUT");
        CURRENT_BOARD_LAYOUT = reader.ParseString("CURRENT_BOARD_LAYOUT");
        CURRENT_REMIX_LAYOUT = reader.ParseString("CURRENT_REMIX_LAYOUT");
        REMIX_MUTE_LIGHT_STATE = reader.ParseUInt32("REMIX_MUTE_LIGHT_STATE");
        REMIX_MUTE_PIECE_STATE = reader.ParseString("REMIX_MUTE_PIECE_STATE");
        // Medal thresholds and play times are parsed as single-precision floats.
        bronzeTime = reader.ParseSingle("bronzeTime");
        silverTime = reader.ParseSingle("silverTime");
        goldTime = reader.ParseSingle("goldTime");
        // personalBest is overwritten too, so a saved description has to carry
        // INVALID_PERSONAL_BEST itself to keep meaning that no best exists.
        personalBest = reader.ParseSingle("personalBest");
        isWon = reader.ParseBoolean("isWon");
        gameTime = reader.ParseSingle("gameTime");
        hintsRemaining = reader.ParseInt32("hintsRemaining");
    }
    #endregion
}
