/*
 * Defines one sub-goal of a board: a set of cells that the player lights all at once. Init turns
 * the cell characters into a bit mask, and Test records the first moment the board covers that
 * mask. For WIN_DISPLAY_TIME after that moment, Update ORs the mask into a display state. Restart
 * clears the win so it can be earned again.
 */
using System;
using UnityShim;



[Serializable]
public class MiniWin : IGameXml
{
	public string winCells
	{
		get { return m_winCells; }
		set { m_winCells = value; }
	}

	public string winText
	{
		get { return m_winText; }
		set { m_winText = value; }
	}

	public bool isWon
	{
		// Restart sets the time to -1, so a mini-win counts as won only after Test stores a
		// positive game time.
		get { return m_wonTime > 0; }
	}


	public void Init(int numCells)
	{
		m_bits = new WinStateArray( numCells );

		for ( int i = 0; i < winCells.Length; ++i )
		{
			// The character's position in this alphabet is the cell index, so '9' is cell 9 and
			// 'a' is cell 10. With 16 cells, 'g' (index 16) throws.
			int idx = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf( winCells[i] );
			if ( ( idx >= 0 ) && ( idx < numCells ) )
				m_bits[idx] = true;
			else
				throw new InvalidOperationException( "Unexpected character found in MiniWin '" + winText + "' cell configuration" );
		}

		Restart();
	}

	public void Restart()
	{
		m_wonTime = -1;
	}

	public bool Test( WinStateArray boardState )
	{
		bool iswon = false;
		if ( boardState.Length == m_bits.Length )
		{
			WinStateArray result = new WinStateArray( boardState );
			result.And( m_bits );
			// The AND leaves only the board cells inside the mask, so equality means every mask
			// cell is set, and other lit cells don't matter. It fires once until Restart; a board
			// of a different length never wins.
			if ( ( ! isWon ) && result.Equals(m_bits) )
			{
				m_wonTime = TheTime.instance.game_time;
				Debug.Log( "You've just won: " + winText );
				SFX.PlayEffect( SoundEffect.MINIWIN_WON );
				iswon = true;
			}
		}

		return iswon;
	}

	public void Update( float currentTime, WinStateArray winState )
	{
		// The cells are ORed in only while less than a second has passed since the win.
		if ( ( m_wonTime >= 0 ) && ( ( currentTime - m_wonTime ) < WIN_DISPLAY_TIME ) )
			winState.Or( m_bits );
	}

	public override string ToString()
	{
		return MiniWins.print_board_state( m_bits );
	}

	//---------------

	public virtual void ReadXML(GameXmlReader reader)
	{
		winCells = reader.ParseString("winCells");
		winText = reader.ParseString("winText");
	}

	//---------------

	string m_winCells = System.String.Empty;
	string m_winText = System.String.Empty;
	[System.NonSerialized]
	WinStateArray m_bits = null;
	float m_wonTime = 0.0f;

	
	const float WIN_DISPLAY_TIME = 1.0f;
}
