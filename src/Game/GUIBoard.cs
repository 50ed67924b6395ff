/*
 * A GUI component that owns one board built from its BoardDescription and passes update and render
 * calls on to it. Level-select boards are built in Instantiate. Gameplay and remix boards stay
 * null until CreateBoard runs, and CreateBoard reads TheGame.instance.levelDescription, so a level
 * must already be loaded when it is called. Update, render and retire all check for a null board,
 * which covers the gap before CreateBoard.
 */
using System;
using UnityShim;
using Event = UnityShim.Event;
using EventType = UnityShim.EventType;
using KeyCode = UnityShim.KeyCode;

[Serializable]
public class GUIBoard : GUIComponent, IGameXml
{
	public BoardDescription description
	{
		get {return m_description;}
		set {m_description = value;}
	}

	public Board board
	{
		// This returns null whenever the instantiated object is not a Board, and that includes the
		// time before CreateBoard for gameplay and remix boards.
		get {return instantiated_object as Board;}
	}

	protected override void Instantiate()
	{
		switch (description.boardType)
		{
		case BoardType.GAMEPLAY:
			instantiated_object = null;		// Gameplay boards are created at level startup
			break;

		case BoardType.LEVEL_SELECT:
			instantiated_object = new LevelSelectBoard(description);
			break;
        case BoardType.REMIX:
            instantiated_object = null;     // Remix Boards are created at level startup
            break;
		}

		base.Instantiate();
	}

	public void CreateBoard()
	{
		switch (description.boardType)
		{
		case BoardType.GAMEPLAY:
			// The description's initial layout is cleared before the board is built, and the level
			// description is passed in beside it.
			description.initialBoardLayout = String.Empty;
			instantiated_object = new GameplayBoard(description, TheGame.instance.levelDescription);
			break;
        case BoardType.REMIX:
            description.initialBoardLayout = String.Empty;
            instantiated_object = new RemixBoard(description, TheGame.instance.levelDescription);
            break;
        // A level-select board was already built in Instantiate, so there is nothing to build
        // here.
        case BoardType.LEVEL_SELECT:
            break;
		}
	}

	protected override void Retire()
	{
		if (board != null)
		{
			board.Terminate();
		}
		base.Retire();
	}

	public override void OnReset()
	{
		base.OnReset();
		
		var board = instantiated_object as LevelSelectBoard;
		if (board != null)
		{
			// Each reset hands the level-select board whatever front-end music is current at that
			// moment.
			board.music = FrontEndMusic.instance.music;
		}
	}

	public override Rect GetRect()
	{
		// Both width and height come from description.size, which is the scaled size while the
		// description is instantiated.
		Vector2 position = GetDrawPosition(description.size.x, (float)description.size.y);
        return new Rect(position.x, position.y, (float)description.size.x, (float)description.size.y);
	}

	protected override void OnUpdate()
	{
		if (board != null)
		{
			board.OnUpdate();
		}
	}

	protected override void DoRender(ref float zValue)
	{
		if (board != null)
		{
			Vector2 position = GetDrawPosition(description.size.x, (float)description.size.y);
			board.position = position;
			board.Render(zValue);
			// After a board draws, zValue drops by 280, so components rendered later get a
			// different depth.
			zValue -= 280;
		}
	}

	public override void ForEachContainedResource(ResourceAction action)
	{
		base.ForEachContainedResource(action);
		// This check is needed because the description setter and ReadXML can both leave the
		// description null.
		if(m_description != null)
		{
			action(m_description);
		}
	}

	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);
		description = reader.ParseIGameXml<BoardDescription>("description");
	}

	BoardDescription m_description = new BoardDescription();
}
