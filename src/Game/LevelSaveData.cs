/*
 * Holds one level's saved progress: best time, won flag, hints left, board and remix layouts,
 * remix mute states, game time and mini-win bits. The constructor copies these out of a
 * LevelDescription2, and Reapply writes them back into a description with the same name. The class
 * is marked Serializable, and each property reads and writes its backing field directly.
 */
using System;
using UnityShim;


[Serializable]
public class LevelSaveData : IGameXml
{
	public string levelName
	{
		get { return m_levelName; }
		set { m_levelName = value; }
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
	
	public string boardLayout
	{
		get { return m_boardLayout; }
		set { m_boardLayout = value; }
	}
	
	public string remixLayout
	{
		get { return m_remixLayout; }
		set { m_remixLayout = value; }
	}
	
	public string remixMutePieceState
	{
		get { return m_remixMutePieceState; }
		set { m_remixMutePieceState = value; }
	}

	public uint remixMuteLightState
	{
		get { return m_remixMuteLightState; }
		set { m_remixMuteLightState = value; }
	}

	public int hintsRemaining
	{
		get { return m_hintsRemaining; }
		set { m_hintsRemaining = value; }
	}

	public uint miniWinMask
	{
		get { return m_miniWinMask; }
		set { m_miniWinMask = value; }
	}

	//-------------------

	public LevelSaveData() {}

	/// <summary>
	/// Every field is copied straight across, except miniWinMask, which stays 0 when the level has
	/// no mini-wins resource.
	/// </summary>
	public LevelSaveData( LevelDescription2 levelDesc )
	{
		levelName = levelDesc.name;
		personalBest = levelDesc.personalBest;
		isWon = levelDesc.isWon;		
		hintsRemaining = levelDesc.hintsRemaining;
		boardLayout = levelDesc.CURRENT_BOARD_LAYOUT;
		remixLayout = levelDesc.CURRENT_REMIX_LAYOUT;
		remixMuteLightState = levelDesc.REMIX_MUTE_LIGHT_STATE;
		remixMutePieceState = levelDesc.REMIX_MUTE_PIECE_STATE;
		gameTime = levelDesc.gameTime;
		if ( levelDesc.miniWins.resource != null )
			miniWinMask = levelDesc.miniWins.resource.wonMask;
	}

	//-------------------

	public void Reapply(LevelDescription2 levelDesc)
	{
		// A snapshot taken for another level leaves levelDesc untouched, so one snapshot can be
		// offered to every description and only the matching one is restored.
		if ( levelDesc.name == this.levelName )
		{
			levelDesc.personalBest = personalBest;
			levelDesc.isWon = isWon;		
			levelDesc.hintsRemaining = hintsRemaining;
			levelDesc.CURRENT_BOARD_LAYOUT = boardLayout;
			levelDesc.CURRENT_REMIX_LAYOUT = remixLayout;
			levelDesc.REMIX_MUTE_LIGHT_STATE = remixMuteLightState;
			levelDesc.REMIX_MUTE_PIECE_STATE = remixMutePieceState;
			Debug.Log( "save CURRENT_BOARD " + levelDesc.name + " = " + boardLayout );
			levelDesc.gameTime = this.gameTime;
			if ( levelDesc.miniWins.resource != null )
			{
				// MiniWins.Restart sets wonMask to 0 and resets each mini-win, so the saved mask
				// must be assigned after it or it would be wiped.
				levelDesc.miniWins.resource.Restart();
				levelDesc.miniWins.resource.wonMask = miniWinMask;
			}
		}
	}

	//-------------

	public virtual void ReadXML(GameXmlReader reader)
	{
	}

	//-------------

	string m_levelName;
	float m_personalBest;
	bool m_isWon;
	float m_gameTime;
	string m_boardLayout;
	string m_remixLayout;
	string m_remixMutePieceState;
	uint m_remixMuteLightState;
	int m_hintsRemaining;
	/// <summary>
	/// Bit i set means mini-win i of the level was won, the same layout MiniWins.Update uses.
	/// </summary>
	uint m_miniWinMask;
}
