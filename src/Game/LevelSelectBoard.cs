/*
 * Turns a music puzzle board into the level-select screen, where each piece stands for one level
 * through the character order of the board's initial layout. Until the bit just above the last
 * level bit is set in levelsUnlocked, the board is frozen: pieces cannot move, a click picks the
 * level under the cursor, and confirming loads it. Once that bit is set, the board also plays as a
 * normal puzzle with the playhead on. The constructor registers button and string handlers that
 * Terminate removes, and Terminate writes the current layout back so the next Restart resumes it.
 * The selected level drives the piece highlight, the key cursor, the remix button and the text the
 * string handlers return.
 */
using System;
using UnityShim;
using Key = UnityShim.KeyCode;


class LevelSelectBoard : MusicBoard
{
	public bool inGamePlay { get {
		uint all = TheGame.instance.levelsUnlocked;

		// This tests the bit one past the level bits; with numLevels 15 it is bit 15 (0x8000),
		// while bits 0 to 14 unlock the levels.
		return ( ( all & ( (uint)( 1 << TheGame.instance.numLevels ) ) ) != 0 );
	} }

	protected override bool hasFinalPiece { get { return true; } }
	protected override bool muteIncorrectTiles { get { return true; } }
	protected override bool isRemix { get { return false; } }
	protected override bool hasMuteButtons { get { return false; } }

	public int selectedLevel
	{
		get { return m_selectedLevel; }
		set { m_selectedLevel = value; set_selection(); }
	}

	public LevelSelectBoard( BoardDescription description )
	: base( description, TheGame.instance.defaultSkin )
	{
		Debug.Log( "LevelSelect Board " + ( ( description == null ) ? "Is NULL" : "Is valid" ) );

		m_boardDescription = description;

		// The mode is read once here to set the playhead and the muting of gameplay music; a later
		// unlock does not switch these until the board is built again.
		if ( inGamePlay == false )
		{
			playheadEnabled = false;
			FrontEndMusic.instance.gameplayMuted = true;
		}
		else
		{
			playheadEnabled = true;
			FrontEndMusic.instance.gameplayMuted = false;
		}

		// Restart must run before the selection code below, since set_selection and lock_levels
		// look up pieces on the laid-out board.
		Restart();

		GUIButton.RegisterHandler( GUIButtonLogic.LEVELSELECT_PLAYLEVEL, button_play );
		GUIButton.RegisterHandler( GUIButtonLogic.LEVELSELECT_REMIXLEVEL, button_remix );
		GUIButton.RegisterHandler( GUIButtonLogic.LEVELSELECT_RESTART, button_restart );

		StringManager.instance.RegisterHandler( "LevelName", get_level_name );
		StringManager.instance.RegisterHandler( "goldTime", get_gold_time );
		StringManager.instance.RegisterHandler( "silverTime", get_silver_time );
		StringManager.instance.RegisterHandler( "bronzeTime", get_bronze_time );
		StringManager.instance.RegisterHandler( "personalBestTime", get_personal_best_time );

		// lock_levels reads m_unlocked and m_numLevels, so both must be set before it is called.
		m_numLevels = TheGame.instance.numLevels;
		m_unlocked = TheGame.instance.levelsUnlocked;
		lock_levels();

		set_initial_selection( TheGame.instance.currentLevel );

		description.tileSet.resource.SetActive();

		// With this false, the next OnUpdate calls grab_buttons to find the remix button on the
		// current GUI screen.
		m_grabbedButtons = false;

		FrontEndMusic.instance.ignoreNextStop = false;
	}

	public override void Restart()
	{
		base.Restart();

		if ( m_boardDescription == null )
			Debug.Log( "PANIC: Board description null" );

		if ( m_boardDescription.initialBoardLayout == null )
			Debug.Log( "PANIC: .initialBoardLayout null" );

		// A null or empty saved layout falls back to the initial layout.
		if ( string.IsNullOrEmpty( m_boardDescription.currentBoardLayout ) )
			m_boardDescription.currentBoardLayout = m_boardDescription.initialBoardLayout;

		// If the initial layout is empty too, the board is shuffled instead of laid out.
		if ( m_boardDescription.currentBoardLayout.Length > 0 )
			layout = m_boardDescription.currentBoardLayout;
		else
			Shuffle( 100 );
	}

	public override void Terminate()
	{
		base.Terminate();

		StringManager.instance.UnRegisterHandler( "personalBestTime" );
		StringManager.instance.UnRegisterHandler( "bronzeTime" );
		StringManager.instance.UnRegisterHandler( "silverTime" );
		StringManager.instance.UnRegisterHandler( "goldTime" );
		StringManager.instance.UnRegisterHandler( "LevelName" );

		GUIButton.RemoveHandler( GUIButtonLogic.LEVELSELECT_PLAYLEVEL );
		GUIButton.RemoveHandler( GUIButtonLogic.LEVELSELECT_REMIXLEVEL );
		GUIButton.RemoveHandler( GUIButtonLogic.LEVELSELECT_RESTART );

		FrontEndMusic.instance.gameplayMuted = true;

		// Restart reads this saved layout, so pieces moved in gameplay mode keep their places the
		// next time the screen opens.
		m_boardDescription.currentBoardLayout = layout;
	}

	public override void OnUpdate()
	{
		base.OnUpdate();

		if ( m_grabbedButtons == false )
			grab_buttons();

		// The comparison is exact, so the cheat fires only when Alt, Shift and the key are the
		// only keys held, and only with cheats enabled; lowercase s unlocks the gameplay levels.
		if ( Input.allKeys == ( Key.Alt | Key.Shift | Key.SmallS ) && TheGame.instance.cheatsEnabled == true )
		{
			Debug.Log( "Cheating to unlock GAMEPLAY (1-15) levels" );
			TheGame.instance.UnlockAllLevels( false );
			m_unlocked = TheGame.instance.levelsUnlocked;
			lock_levels();
		}

		if ( Input.allKeys == ( Key.Alt | Key.Shift | Key.CapitalS ) && TheGame.instance.cheatsEnabled == true )
		{
			Debug.Log( "Cheating to unlock ALL levels" );
			TheGame.instance.UnlockAllLevels( true );
			// The cached mask is refreshed before lock_levels so that pieces for newly unlocked
			// levels are unmuted at once.
			m_unlocked = TheGame.instance.levelsUnlocked;
			lock_levels();
		}

		// The final piece shows only while the board is solved and still; the sound plays only on
		// the change from not won to won.
		bool win = (!IsMoving) && IsSolved();
		if ( win != showFinalPiece )
		{
			showFinalPiece = win;
			if ( win )
				SFX.PlayEffect( SoundEffect.LEVELSELECT_WON );
		}
	}

	protected override bool CellMayMove( CellReference cellToTest )
	{
		if ( inGamePlay == false )
			return false;
		else
			return base.CellMayMove( cellToTest );
	}

	protected override void OnClickDown( Vector3 cursorPos )
	{
		if ( inGamePlay == true )
			base.OnClickDown( cursorPos );

		var cellPos = ControlToBoardPos( cursorPos );
		if ( BoardPosValidPiece( cellPos ) )
			select_cell( cellPos );
	}

	void select_cell( CellReference cellPos )
	{
		// levelIdx_from_ref returns int.MaxValue for an empty cell, which fails the range test and
		// plays the refusal sound. For example, with m_unlocked 0b1010, level 3 passes because bit
		// 3 is set, while level 2 is refused.
		int lvl = levelIdx_from_ref( cellPos );
		bool canPlay = false;
		if ( lvl < TheGame.instance.numLevels && ( ( m_unlocked & ( (uint)( 1 << lvl ) ) ) != 0 ) )
		{
			// The game's current level follows, so that the high-score table shows the one chosen.
			selectedLevel = TheGame.instance.currentLevel = lvl;
			canPlay = true;
		}

		if ( canPlay )
		{
			SFX.PlayEffect( SoundEffect.UI_SELECT );
		}
		else
			SFX.PlayEffect( SoundEffect.UI_DISSALLOW );
	}

	protected override void OnClickUp( Vector3 cursorPos )
	{
		base.OnClickUp( cursorPos );
	}

	protected override void OnBeginDrag( Vector3 cursorPos )
	{
		if ( inGamePlay == true )
			base.OnBeginDrag( cursorPos );
	}

	protected override void OnEndDrag( Vector3 cursorPos )
	{
		if ( inGamePlay == true )
			base.OnEndDrag( cursorPos );
	}

	protected override void OnDragged( Vector3 dragDelta )
	{
		if ( inGamePlay == true )
			base.OnDragged( dragDelta );
	}

	protected override void OnSelected( Vector3 ignore )
	{
		// In select mode, confirming the key selection loads the selected level instead of acting
		// on the board.
		if ( inGamePlay == true )
			base.OnSelected( ignore );
		else
			play_level();
	}

	protected override void OnSelectionChanged()
	{
		if ( inGamePlay == true )
			base.OnSelectionChanged();
		
		// Whenever the key cursor moves, the level under it is selected, in either mode.
		select_cell( m_keySelection );
	}

	string get_level_name()
	{
		var desc = TheGame.instance.GetLevelDescription( selectedLevel );

		return desc.name;
	}

	string get_gold_time()
	{
		var desc = TheGame.instance.GetLevelDescription( selectedLevel );

		return TheTime.FormatTime( desc.goldTime );
	}

	string get_silver_time()
	{
		var desc = TheGame.instance.GetLevelDescription( selectedLevel );

		return TheTime.FormatTime( desc.silverTime );
	}

	string get_bronze_time()
	{
		var desc = TheGame.instance.GetLevelDescription( selectedLevel );

		return TheTime.FormatTime( desc.bronzeTime );
	}

	string get_personal_best_time()
	{
		var desc = TheGame.instance.GetLevelDescription( selectedLevel );

		// float.MaxValue marks a level with no recorded time, which is shown as " - ".
		if ( desc.personalBest != float.MaxValue )
			return TheTime.FormatTime( desc.personalBest );
		else
			return " - ";
	}

	void lock_levels()
	{
		// In select mode, the first numLevels cells in row-major order are used. With CountX 4,
		// level 6 is the piece at x 2, y 1; it is unmuted if its bit is unlocked and marked
		// correct if the level is won.
		if ( inGamePlay == false )
		{
			m_numLevels = TheGame.instance.numLevels;
			int levelNum = 0;
			for ( ; levelNum < m_numLevels; ++levelNum )
			{
				int curY = levelNum / CountX;
				int curX = levelNum % CountX;

				Piece p = GetPiece( curX, curY );
				if ( p != null )
				{
					p.enabled = true;

					if ( ( m_unlocked & ( (uint)( 1 << levelNum ) ) ) != 0 )
						p.Muted = false;
					else
						p.Muted = true;

					LevelDescription2 lvl = TheGame.instance.GetLevelDescription( levelNum );
					if ( lvl.isWon )
						p.Correct = true;
					else
						p.Correct = false;
				}
			}

			// The cells past the last level are disabled, which hides them, because Piece.Render
			// skips disabled pieces.
			for ( ; levelNum < ( CountX * CountY ); ++levelNum )
			{
				int curY = levelNum / CountX;
				int curX = levelNum % CountX;

				Piece p = GetPiece( curX, curY );
				if ( p != null )
					p.enabled = false;
			}
			set_selection();
		}
		else
		{
			// In gameplay mode, every piece is reset to a plain playable state and the level marks
			// are dropped.
			foreach ( var piece in m_pieces )
			{
				piece.Correct = true;
				piece.enabled = true;
				piece.Selected = false;
				piece.Muted = false;
			}
		}
	}

	protected override void PositionBoard( bool snapPositions )
	{
		base.PositionBoard( snapPositions );

		// Positioning can move pieces, so the selection is applied again to follow the selected
		// level's piece to its new cell.
		set_selection();

		if ( inGamePlay == true )
			force_correct();
	}

	void set_selection()
	{
		var sel = ref_from_levelIdx( selectedLevel );

		// The highlight is drawn only in select mode; only the piece in the selected level's cell
		// is marked, and all others are cleared.
		if ( inGamePlay == false )
		{
			foreach ( var p in m_pieces )
			{
				if ( p.CurReference == sel )
					p.Selected = true;
				else
					p.Selected = false;
			}
		}

		// The key cursor is not moved to the level while it sits on the hole's home cell.
		if ( m_keySelection != m_holeHome )
		{
			m_keySelection = sel;
			keySelectionActive = true;
		}

		// The remix button stays null until grab_buttons finds it. Remix can be used only for a
		// level that has been won; otherwise the button is hidden and frozen.
		if ( m_remixButton != null )
		{
			if ( TheGame.instance.GetLevelDescription( selectedLevel ).isWon )
			{
				m_remixButton.active = true;
				m_remixButton.frozen = false;
			}
			else
			{
				m_remixButton.active = false;
				m_remixButton.frozen = true;
			}
		}
	}

    void button_play(GUIComponent component, string logicParam)
    {
		play_level();
    }

	void play_level()
	{
		GUIManager.instance.Clear();

		// The front-end music is stopped before loading here and for remix, but button_restart
		// leaves it running.
		FrontEndMusic.instance.Stop();

		TheGame.instance.LoadLevel( m_selectedLevel );
	}
	
	void button_remix( GUIComponent component, string logicParam )
	{
		GUIManager.instance.Clear();

		FrontEndMusic.instance.Stop();

		TheGame.instance.LoadRemix( selectedLevel, false );
	}
	
	void button_restart( GUIComponent component, string logicParam )
	{
		GUIManager.instance.Clear();

		TheGame.instance.LoadLevel( m_selectedLevel, true );
	}

	void grab_buttons()
	{
		var cscreen = GUIManager.instance.topMost;
		// Only the remix button is kept; other buttons on the top screen are ignored.
		foreach ( var o in cscreen.components )
		{
			var b = o as GUIButton;
			if ( b != null )
			{
				var logic = b.logic;
				switch ( logic )
				{
					case GUIButtonLogic.LEVELSELECT_REMIXLEVEL:
									m_remixButton = b; break;
				}
			}
		}

		// This is called again so that the newly found remix button takes its state from the
		// current selection.
		set_selection();
	}



	void force_correct()
	{
		foreach ( var p in m_pieces )
		{
			p.Correct = true;
			p.Muted = false;
		}
	}

	private void set_initial_selection( int currentLevel )
	{
		// Clamped to the levels there are, so a current level past the last selects the last.
		currentLevel = Math.Max( 0, Math.Min( currentLevel, TheGame.instance.numLevels - 1 ) );
		selectedLevel = currentLevel;
	}

	CellReference ref_from_levelIdx( int level )
	{
		CellReference result;

		// The character at position level of the initial layout names the piece, through its
		// SAVE_ALPHABET index, so the selection follows that piece to wherever it has moved. The
		// hole character maps to the hole's position.
		char c = description.initialBoardLayout[level];
		int letterID = SAVE_ALPHABET.IndexOf(c);
		if ( letterID != HOLE_ID )
			result = m_pieces[letterID].CurReference;
		else
			result = m_holePosition;

		return result;
	}

	int levelIdx_from_ref( CellReference cellRef )
	{
		// This is the inverse of ref_from_levelIdx; int.MaxValue is returned when the cell holds
		// no piece or the piece's character is not in the initial layout.
		int lvl = int.MaxValue;

		Piece p = GetPiece( cellRef.x, cellRef.y );
		if ( p != null )
		{
			char c = SAVE_ALPHABET[p.id];
			int pos = description.initialBoardLayout.IndexOf( c );
			if ( pos >= 0 )
				lvl = pos;
		}

		return lvl;
	}



	/// <summary>
	/// A snapshot of levelsUnlocked in which bit n set unlocks level n; it is refreshed only in the
	/// constructor and by the cheat keys.
	/// </summary>
	uint m_unlocked = 0;
	int m_selectedLevel = 0;
	bool m_grabbedButtons = false;
	GUIButton m_remixButton = null;
	int m_numLevels = 0;

	BoardDescription m_boardDescription;
}
