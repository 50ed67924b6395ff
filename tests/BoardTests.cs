using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityShim;
using Xunit;

public class BoardTests
{
	/// <summary>A 3x3 (or cells x cells) level board of 300 pixels, built as a level builds it, from a saved layout.</summary>
	static GameplayBoard level_board(string layout, int cells = 3)
	{
		// The tile set's texture gives the piece size; the host reads only the PNG header (300x300).
		File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "tiles.png"),
			new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 1, 44, 0, 0, 1, 44 });
		// An absolute folder takes the place of /Application/build.
		var texture = new TextureResource("tiles") { outputFolder = Path.GetTempPath(), fileName = "tiles.png" };
		texture.Activate();
		File.Delete(Path.Combine(Path.GetTempPath(), "tiles.png"));
		var tiles = new TileSet();
		tiles.correct.resource = texture;
		tiles.SetActive();
		var skin = new GameSkinDescription { playHeadTexture = new GenericResourceBinding<TextureResource> { resource = new TextureResource("playhead") } };
		var level = new LevelDescription2 { gameskin = new GenericResourceBinding<GameSkinDescription> { resource = skin }, CURRENT_BOARD_LAYOUT = layout };
		var description = new BoardDescription { cellCount = new IntVector2(cells, cells), size = new IntVector2(300, 300), boardType = BoardType.GAMEPLAY };
		var board = new GameplayBoard(description, level);
		board.Restart();
		return board;
	}

	/// <summary>Drags the tile under (x, y) by (dx, dy) pixels and lets go, as TheControls reports a drag.</summary>
	static void drag(float x, float y, float dx, float dy)
	{
		MethodInfo fire = typeof(TheControls).GetMethod("FireEvent", BindingFlags.Instance | BindingFlags.NonPublic);
		fire.Invoke(TheControls.instance, new object[] { TheControls.eEvent.BEGIN_DRAG, new Vector3(x, y, 0) });
		fire.Invoke(TheControls.instance, new object[] { TheControls.eEvent.DRAGGED, new Vector3(dx, dy, 0) });
		fire.Invoke(TheControls.instance, new object[] { TheControls.eEvent.END_DRAG, new Vector3(x + dx, y + dy, 0) });
	}

	[Fact]
	public void ASavedLayoutOneSlideAwayIsSolvedByDraggingTilesIntoTheHole()
	{
		// The hole (id 8) is bottom left, so tiles 6 and 7 are one slide from home.
		GameplayBoard board = level_board("012345867");
		try
		{
			Assert.Equal("012345867", board.layout);
			Assert.False(board.IsSolved());
			drag(150, 50, 0, 100);      // tile 1 is not in line with the hole
			drag(250, 250, -50, 0);     // half a cell is not enough: tile 7 springs back
			Assert.Equal("012345867", board.layout);
			drag(250, 250, -100, 0);    // tile 7 pushes tile 6 along into the hole
			Assert.Equal("012345678", board.layout);
			Assert.True(board.IsSolved());
			drag(250, 50, 0, 100);      // tiles 2 and 5 slide down into the hole
			Assert.Equal("018342675", board.layout);
			Assert.False(board.IsSolved());
			// A layout naming a tile twice is refused and leaves the board as it was.
			Assert.Throws<InvalidOperationException>(() => board.layout = "001234567");
			Assert.Equal("018342675", board.layout);
		}
		finally
		{
			board.Terminate();
		}
	}

	[Fact]
	public void AnEmptySavedLayoutIsShuffledToASolvableBoardHoldingEveryPieceOnce()
	{
		GameplayBoard board = level_board("");
		try
		{
			Assert.Equal("012345678", new string(board.layout.OrderBy(c => c).ToArray()));
			Assert.True(board.isSane);
			// Two tiles swapped with the hole at home can never be solved.
			board.layout = "102345678";
			Assert.False(board.isSane);
		}
		finally
		{
			board.Terminate();
		}
	}

	[Fact]
	public void EveryShuffleStepSlidesATile()
	{
		// On a 2x2 board a step moves the hole one cell, so after two it is home or in the far corner.
		GameplayBoard board = level_board("", 2);
		try
		{
			for (int i = 0; i < 20; ++i)
			{
				board.Shuffle(2);
				Assert.Contains(board.layout.IndexOf('3'), new[] { 0, 3 });
			}
		}
		finally
		{
			board.Terminate();
		}
	}

	[Fact]
	public void ABoardWhoseSkinHasNoPlayHeadTextureDrawsNoPlayHeadWhileItsMusicPlays()
	{
		// The test skin's play head texture is never loaded; the overture's files are.
		GameplayBoard board = level_board("012345867");
		Overture.LoadFrontEndMusic();
		var music = new Music(Overture.midi.midi, Overture.font.soundFont, 0, 3, 3, false);
		try
		{
			board.music = music;
			music.Play(1);
			Assert.True(music.Playing);
			// The test's tile set has no materials for the tiles, so only the play head is drawn.
			typeof(MusicBoard).GetMethod("DrawPlaybackHead", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(board, new object[] { 0f });
		}
		finally
		{
			music.Stop();
			board.Terminate();
		}
	}

	[Fact]
	public void ASparkleIsDrawnWhereItIsPlaced()
	{
		var sparkle = new Sparkle(new Texture2D(4, 4, false), Color.white, 50, true, false) { position = new Vector2(640, 360) };
		sparkle.Render(0);
		// The centre of the 1280x720 screen is the middle of the projection.
		var requests = (System.Collections.IList)typeof(RenderRequest).GetField("ms_translucentList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		var transform = (Sce.PlayStation.Core.Matrix4)typeof(RenderRequest).GetField("m_transform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(requests[requests.Count - 1]);
		Assert.Equal(0, transform.M41, 3);
		Assert.Equal(0, transform.M42, 3);
		RenderRequest.Flush();
	}

	[Fact]
	public void WinStatesHoldingTheSameBitsAreOneKey()
	{
		var state = new WinStateArray(9);
		state[4] = true;
		Assert.Single(new HashSet<WinStateArray> { state, new WinStateArray(state) });
	}
}
