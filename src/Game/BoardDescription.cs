/*
 * Holds the settings for one board as read from game XML: its pixel size, cell count, initial and
 * current layout strings, board type, a bound tile set and two spring values. Instantiate saves
 * the unscaled size and then scales m_size in place through TheScaler, and Retire puts the saved
 * size back. The two calls must pair up, or the size gets scaled a second time on the next
 * Instantiate. ForEachResourceBinding adds the tile-set binding to whatever bindings the base
 * class reports.
 */
using System;

using UnityShim;

[Serializable]
public class BoardDescription : Resource, IGameXml
{
    public IntVector2 size
    {
        get { return m_size; }
        set { m_size = value; }
    }

    public IntVector2 cellCount
    {
        get { return m_cellCount; }
        set { m_cellCount = value; }
    }

    public string initialBoardLayout
    {
        get { return m_initialBoardLayout; }
        set { m_initialBoardLayout = value; }
    }

    public string currentBoardLayout
    {
        get { return m_currentBoardLayout; }
        set { m_currentBoardLayout = value; }
    }

    public BoardType boardType
    {
        get { return m_boardType; }
        set { m_boardType = value; }
    }

    public GenericResourceBinding<TileSetBase> tileSet
    {
        get { return m_tileSet; }
        set { m_tileSet = value; }
    }

    public float springForce
    {
        get { return m_springForce; }
        set { m_springForce = value; }
    }

    public float dampingRatio
    {
        get { return m_dampingRatio; }
        set { m_dampingRatio = value; }
    }

    /// <summary>
    /// This field is kept out of XML serialization and ReadXML never reads it, so after loading it
    /// holds false until code sets it.
    /// </summary>
    [System.Xml.Serialization.XmlIgnoreAttribute()]
    public bool useLevelTiles = false;

    protected override void Instantiate()
    {
        // The copy must be taken before the scale call below, which overwrites m_size, or Retire
        // would have nothing unscaled to restore.
        m_originalSize.x = size.x;
        m_originalSize.y = size.y;
        // The fields are scaled by reference, so the size property setter is bypassed and m_size
        // itself changes.
        TheScaler.Instance.ScaleCoord(ref m_size.m_x, ref m_size.m_y);

        base.Instantiate();
    }

    protected override void Retire()
    {
        base.Retire();

        // The size is restored after the base retire runs, so the base still sees the scaled size
        // while it retires.
        m_size.x = m_originalSize.x;
        m_size.y = m_originalSize.y;
    }


    public override void ForEachResourceBinding(BindingAction action)
    {
        base.ForEachResourceBinding(action);
        // The tile-set binding is reported last, after every binding the base class reports.
        action(m_tileSet);
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        size = reader.ParseIGameXml<IntVector2>("size");
        cellCount = reader.ParseIGameXml<IntVector2>("cellCount");
        initialBoardLayout = reader.ParseString("initialBoardLayout");
        currentBoardLayout = reader.ParseString("currentBoardLayout");
        boardType = reader.ParseEnum<BoardType>("boardType");
        tileSet = reader.ParseCustom<GenericResourceBinding<TileSetBase>>("tileSet");
        springForce = reader.ParseSingle("springForce");
        dampingRatio = reader.ParseSingle("dampingRatio");
    }

    private IntVector2 m_size;
    private IntVector2 m_cellCount;
    private string m_initialBoardLayout;
    private BoardType m_boardType;

    /// <summary>
    /// This value only has meaning between Instantiate and Retire.
    /// </summary>
    private IntVector2 m_originalSize = new IntVector2();

    /// <summary>
    /// The current layout starts as an empty string while the initial layout starts as null.
    /// </summary>
    private string m_currentBoardLayout = String.Empty;

    private GenericResourceBinding<TileSetBase> m_tileSet = new GenericResourceBinding<TileSetBase>();


    /// <summary>
    /// These defaults only last for a description built in code, because ReadXML assigns both
    /// values.
    /// </summary>
    private float m_springForce = 5000.0f;
    private float m_dampingRatio = 1.0f;
}
