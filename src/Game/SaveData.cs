/*
 * Saves the player's progress (current level, unlocked levels, per-level data, high score tables
 * and the level-select board layout) as XML and loads it back into the running game. Save first
 * calls acquire, which copies that state out of TheGame and the level-select GUIBoard, and then
 * serializes this instance. Load deserializes a new instance and checks its version. Only when the
 * version matches does assign push the values back into the game. A version mismatch or an XML,
 * serialization or invalid-operation failure goes to save_corrupt, which reports the error and
 * deletes the file.
 */
using System.Xml.Serialization;
using System.Xml;
using System.Runtime.Serialization;

// these classes will be stored in the save file
public class SaveData
{
    /// <summary>
    /// Load accepts a file only when its stored version equals this value exactly, whether the
    /// stored value is older or newer. Changing it turns every existing save into a "corrupt" one,
    /// and that save is deleted on its next load.
    /// </summary>
    private const int CURRENT_VERSION = 9;

    private int m_version;
    private int m_currentLevel;
    private uint m_levelsUnlocked;
    private HighScoreTable[] m_highScoreTables;

    /// <summary>
    /// Starts empty so that acquire can append one entry per described level without creating the
    /// list first.
    /// </summary>
    private SerializableList<LevelSaveData> m_levels = new SerializableList<LevelSaveData>();
    /// <summary>
    /// Stays empty unless acquire finds a level-select board, so serialization always has a string
    /// to write.
    /// </summary>
    private string m_levelSelectBoardLayout = string.Empty;
    /// <summary>
    /// Key used with GUIManager to find the screen whose GUIBoard layout is saved by acquire and
    /// restored by assign.
    /// </summary>
    private const string SCREEN_LEVEL_SELECT = "Level Select";

    /// <summary>
    /// XmlSerializer runs this constructor before it applies the stored values, so a version
    /// element read from the file replaces CURRENT_VERSION.
    /// </summary>
    public SaveData()
    {
        m_version = CURRENT_VERSION;
    }

    public static string saveFileName
    {
        get
        {
            return System.IO.Path.Combine( TheResourceManager.exePath,                 
                  "/Documents/savedata.bin");
        }
    }

    public int version
    {
        get
        {
            return m_version;
        }
        set
        {
            m_version = value;
        }
    }

    public int currentLevel
    {
        get
        {
            return m_currentLevel;
        }
        set
        {
            m_currentLevel = value;
        }
    }

    public uint levelsUnlocked
    {
        get
        {
            return m_levelsUnlocked;
        }
        set
        {
            m_levelsUnlocked = value;
        }
    }

    public HighScoreTable[] highScoreTables
    {
        get
        {
            return m_highScoreTables;
        }
        set
        {
            m_highScoreTables = value;
        }
    }

    public SerializableList<LevelSaveData> levels
    {
        get
        {
            return m_levels;
        }
        set
        {
            m_levels = value;
        }
    }

    public string levelSelectBoardLayout
    {
        get
        {
            return m_levelSelectBoardLayout;
        }
        set
        {
            m_levelSelectBoardLayout = value;
        }
    }

    /// <summary>
    /// acquire must run first, because serialization reads only the fields that it fills.
    /// FileMode.Create truncates an existing file, and any exception propagates to the caller.
    /// </summary>
    public void Save( string fileName )
    {
        // Set up the stuff that we are going to save
        acquire();

        XmlSerializer serializer = XmlManager.instance.GetSerializer( typeof( SaveData ) );

        using( System.IO.FileStream fs = new System.IO.FileStream( 
              fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write ) )
        {
            serializer.Serialize( fs, this );
        }
    }

    /// <summary>
    /// Returns true only when the file deserializes and its version matches. Every exception is
    /// caught and gives false, but only the three listed types delete the file.
    /// </summary>
    public static bool Load( string fileName )
    {
        UnityShim.Debug.Log( "SaveData begin load" );
        SaveData data;
        bool rv = false;
        try
        {
            XmlSerializer serializer = XmlManager.instance.GetSerializer( typeof( SaveData ) );
            
            using( System.IO.FileStream fs = new System.IO.FileStream( 
                  fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read ) )
            {
                data = ( SaveData )serializer.Deserialize( fs );
            }
            // Checking the version before assign means that mismatched data never reaches game
            // state.
            if ( data.version == CURRENT_VERSION )
            {
                data.assign();
                rv = true;
            }
            else
            {
                save_corrupt( fileName );
            }
        }
        catch( System.Exception e )
        {
            // A missing file raises FileNotFoundException, which is none of these types, so Load
            // returns false with no error window and nothing deleted.
            if ( e is XmlException ||
                 e is System.InvalidOperationException ||
                 e is SerializationException )
            {
                save_corrupt( fileName );
            }
        }
        return rv;
    }

    /// <summary>
    /// Makes two passes over the levels: the first counts non-null high score tables so the array
    /// can be sized exactly, and the second fills it in level order. For example, with 5 levels and
    /// tables only at 1 and 3, the array has length 2, holding level 1's table then level 3's.
    /// </summary>
    private void acquire()
    {
        TheGame game = TheGame.instance;
        m_currentLevel = game.currentLevel;
        m_levelsUnlocked = game.levelsUnlocked;
        int num_high_score_tables = 0;
        for ( int i = 0; i < game.numLevels; ++i )
        {
            // Levels without a description are skipped; their high score table can still be saved.
            LevelDescription2 description = game.GetLevelDescription( i );
            if ( description != null )
            {                                
                LevelSaveData save = new LevelSaveData( description );
                levels.Add( save );
            }
            if ( TheGame.instance.GetHighScores( i ) != null )
            {
                ++num_high_score_tables;
            }
        }

        highScoreTables = new HighScoreTable[ num_high_score_tables ];
        num_high_score_tables = 0;
        for ( int i = 0; i < game.numLevels; ++i )
        {
            if ( TheGame.instance.GetHighScores( i ) != null )
            {
                highScoreTables[ num_high_score_tables++ ] = game.GetHighScores( i );
            }
        }

        // The layout is captured only when both the screen and its GUIBoard exist; otherwise the
        // field keeps its earlier value.
        GUIScreen level_select_screen = GUIManager.instance[ SCREEN_LEVEL_SELECT ];
        if ( level_select_screen != null )
        {
            GUIBoard gui_board = level_select_screen.FindComponent<GUIBoard>();
            if ( gui_board != null )
            {
                levelSelectBoardLayout = gui_board.description.currentBoardLayout;
            }
        }
    }

    /// <summary>
    /// Levels are matched by name, not index, and saved levels whose name no longer resolves are
    /// skipped.
    /// </summary>
    private void assign()
    {
        TheGame game = TheGame.instance;
        game.currentLevel = m_currentLevel;
        game.levelsUnlocked = m_levelsUnlocked;
        foreach ( LevelSaveData save in levels )
        {
            LevelDescription2 desc = TheGame.instance.GetLevelDescription( save.levelName );
            if ( desc != null )
            {
                save.Reapply( desc );
            }
        }
        foreach ( HighScoreTable hst in highScoreTables )
        {
            // Removing an existing table of the same name before adding keeps one table per name,
            // with the loaded one winning.
            if ( TheGame.instance.GetHighScores( hst.name ) != null )
            {
                TheGame.instance.RemoveHighScoreTable( hst.name );
            }
            TheGame.instance.AddHighScoreTable( hst );
        }
        GUIScreen level_select_screen = GUIManager.instance[ SCREEN_LEVEL_SELECT ];
        if ( level_select_screen != null )
        {
            GUIBoard gui_board = level_select_screen.FindComponent<GUIBoard>();
            if ( gui_board != null )
            {
                gui_board.description.currentBoardLayout = levelSelectBoardLayout;
            }
        }
    }

    /// <summary>
    /// Called for a version mismatch or a read failure; the file is deleted so that the same file
    /// is not loaded again.
    /// </summary>
    private static void save_corrupt( string fileName )
    {
        ErrorWindow.Show( ErrorWindow.Message.SaveCorrupt );
        System.IO.File.Delete( fileName );
        // A save is read at start, before the online part opens.
        if ( Online.TheOnline.isOpen )
            Online.TheOnline.instance.ReplaceDeviceID();
    }
}
