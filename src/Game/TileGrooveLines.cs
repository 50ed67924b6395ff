/*
 * A file-backed resource holding a jagged table of floats, one array per line. It is loaded from
 * its built XML file when instantiated and dropped when retired. A table can also be filled row by
 * row through the sized constructor and AddValues, then written out with Serialise.
 */
using System;
using System.Xml.Serialization;

[Serializable]
public class TileGrooveLines : FileResource, IGameXml
{
    private float[][] m_values;

    public float[][] values
    {
        get { return m_values; }
        set { m_values = value; }
    }
    //
    // Static Methods
    //
    static public String extension
    {
        get { return "grl"; }
    }
    //
    // Constructors
    //
    public TileGrooveLines()
        : base()
    {
    }

    /// <summary>
    /// Allocates only the row slots; each row stays null until AddValues sets it.
    /// </summary>
    public TileGrooveLines(int numRows)
    {
        m_values = new float[numRows][];
    }

    //
    // Public methods
    //
    public void AddValues(int lineNo, float[] values)
    {
        m_values[lineNo] = values;
    }

    public float GetValue(int lineNo, int xVal)
    {
        // The line number is clamped, so -3 reads row 0 and 99 on a 10-row table reads row 9. xVal
        // is used as given.
        lineNo = Math.Max(0, Math.Min(m_values.Length - 1, lineNo));    // Guard against out of bounds requests
        return m_values[lineNo][xVal];
    }
    //
    // Static Methods
    //
    static public void Register()
    {
        TheResourceManager.instance.RegisterResource(typeof(TileGrooveLines));
    }

    protected override void Instantiate()
    {
        base.Instantiate();

        // Deserialises a separate instance from the built file and keeps only its values array.
        TileGrooveLines bld = DeSerialise(buildFullFileName);
        m_values = bld.m_values;

        bld = null;
    }

    public void Serialise(string fileName)
    {
        XmlSerializer ser = XmlManager.instance.GetSerializer(typeof(TileGrooveLines));
        using (System.IO.FileStream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
        {
            ser.Serialize(stream, this);
        }
    }

    static private TileGrooveLines DeSerialise(string fileName)
    {
        // This fresh instance is replaced by the one read from the stream.
        TileGrooveLines deserialisedLines = new TileGrooveLines();
        XmlSerializer ser = XmlManager.instance.GetSerializer(typeof(TileGrooveLines));
        using (System.IO.FileStream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        {
            deserialisedLines = (TileGrooveLines)ser.Deserialize(stream);
        }

        return deserialisedLines;
    }

    /*	Retire this Resource
     */
    protected override void Retire()
    {
        // The table is released before the base retire step runs.
        m_values = null;
        base.Retire();
    }
    //
    // Inherited from IGameXml
    //
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);

        // Overwrites any table set earlier with the one read from XML.
        values = reader.ParseCollection<float[][]>("values");
    }
}
