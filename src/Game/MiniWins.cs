/*
 * Stores a level's mini-wins as a resource read from XML. Init must be given the board's cell
 * count before Update, which ignores any board state of a different length. Each Update tests the
 * mini-wins not yet won, keeps the won ones as bits in wonMask and counts them. It returns the
 * cells to highlight, which are the union of the mini-wins still in their display window. wonMask
 * is left out of XML and is restored through LevelSaveData.
 */
using System;
using System.Text;
using UnityShim;
using System.Xml.Serialization;


[Serializable]
public class MiniWins : Resource, IGameXml
{
	public SerializableList<MiniWin> m_wins
	{ 
		get { return m_m_wins; }
		set { m_m_wins = value; }
	}

	/// <summary>
	/// Bit i is set once mini-win i has been won; Update sets these bits, and Restart clears them.
	/// </summary>
	[XmlIgnore]
	public uint wonMask
	{
		get { return m_wonMask; }
		set { m_wonMask = value; }
	}



	public int count
	{
		get { return m_wins.Count; }
	}

	public int won
	{
		get { return m_wonCount; }
	}

	public MiniWin this[int index]
	{
		get { return m_wins[index]; }
	}

	public void Add( MiniWin win )
	{
		m_wins.Add( win );
	}

	public void RemoveAt( int index )
	{
		m_wins.RemoveAt( index );
	}

	public void Init( int numCells )
	{
		m_numCells = numCells;

		foreach ( var m in m_wins )
		{
			m.Init( numCells );
		}
	}

	public static string print_board_state( WinStateArray state )
	{
		StringBuilder sbs = new StringBuilder();

		for ( int i = 0; i < state.Count; ++i )
		{
			if ( state[i] )
				sbs.Append( 1 );
			else
				sbs.Append( 0 );
		}

		return sbs.ToString();
	}

	public WinStateArray Update( WinStateArray boardState )
	{
		int won = 0;

		// On a cell-count mismatch, an empty state is returned and the won count drops to 0.
		WinStateArray winState = new WinStateArray( boardState.Length );
		if ( m_numCells == boardState.Length )
		{
			float curTime = TheTime.instance.game_time;
			for ( int i = 0; i < m_wins.Count; ++i )
			{
				var m = m_wins[i];
				// Mini-wins already in the mask are counted but not tested again. With mask 0b101,
				// wins 0 and 2 count, and only the others are tested.
				if ( ( m_wonMask & ( 1 << i ) ) == 0 )
				{
					if ( m.Test( boardState ) )
					{
						won++;
						m_wonMask |= ( 1u << i );
					}
				}
				else
					won++;

				// Every mini-win adds its cells to the display state, won or not; MiniWin.Update
				// adds nothing outside its timed window.
				m.Update( curTime, winState );
			}
		}

		m_wonCount = won;

		return winState;
	}

	public void Restart()
	{
		m_wonMask = 0;

		foreach ( var m in m_wins )
			m.Restart();
	}

	//---------------

	public override void ReadXML( GameXmlReader reader )
	{
		base.ReadXML( reader );

		m_wins = reader.ParseIGameXml<SerializableList<MiniWin>>("m_wins");
	}

	//---------------

	int m_numCells = 0;
	uint m_wonMask = 0;
	int m_wonCount = 0;

	SerializableList<MiniWin> m_m_wins = new SerializableList<MiniWin>();
}
