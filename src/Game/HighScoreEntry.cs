/*
 * Holds one high-score row: player name, time and whether it is the player's own entry. ReadXML
 * fills those three fields from game XML, while rank and isSet are left out of XML serialization
 * and are not read back.
 */
using System;
using UnityShim;
using System.Xml.Serialization;

[Serializable]
public class HighScoreEntry : IGameXml
{
    public string playerName
    {
        get { return m_playerName; }
        set { m_playerName = value; }
    }
    public float time
    {
        get { return m_time; }
        set { m_time = value; }
    }
    public bool isPlayers
    {
        get { return m_isPlayers; }
        set { m_isPlayers = value; }
    }
    [XmlIgnore()]
    public int rank
    {
        get { return m_rank; }
        set { m_rank = value; }
    }
    [XmlIgnore()]
    public bool isSet
    {
        get { return m_isSet; }
        set { m_isSet = value; }
    }

    //
    // Attributes
    //
    private string m_playerName;
    private float m_time;
    private bool m_isPlayers;
    private int m_rank;
    private bool m_isSet;

    //
    // Constructors
    //
    public HighScoreEntry( string name, float time )
    {
        playerName = name;
        this.time = time;
        // Without a rank argument, rank is set to -1 rather than left at 0.
        rank = -1;
        this.isPlayers = false;
    }

    public HighScoreEntry( string name, float time, int rank )
    {
        playerName = name;
        this.time = time;
        this.rank = rank;
        this.isPlayers = false;
    }
    /// <summary>
    /// Leaves every field at its default; XmlSerializer needs a public parameterless constructor to
    /// create instances.
    /// </summary>
    public HighScoreEntry()
    {
    }


    //
    // IGameXml
    //
    public virtual void ReadXML( GameXmlReader reader )
    {
        // Only three fields are read, so rank and isSet keep whatever values they already had.
        playerName = reader.ParseString( "playerName" );
        time = reader.ParseSingle( "time" );
        isPlayers = reader.ParseBoolean( "isPlayers" );
    }
}
