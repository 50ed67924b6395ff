using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>
/// The shipped levels as AppMain runs them, driven through standard input with the device language
/// French: level select, then Duo, a 2x2 board whose solved layout is 0123 (3 is the hole), shipped
/// three slides away as 1302: tile 1 top left beside the hole, tile 0 below it, tile 2 bottom right.
/// </summary>
[Collection("Music")]
public class LevelTests
{
	// Pixels of the 960x544 screen over the buttons and cells laid out on the 1280x720 design screen.
	const string DUO_TILE = "touch 432 158", QUINTET_TILE = "touch 528 158", PLAY_LEVEL = "touch 330 392", RESTART_LEVEL = "touch 480 392";
	const string PLAY = "touch 300 482", LOOP = "touch 420 482", HINT = "touch 540 482", PAUSE = "touch 660 482", MUTE_ROW_0 = "touch 228 239";
	const string YES = "touch 405 302", NO = "touch 555 302", OK = "touch 405 452", SKIP = "touch 480 452";
	const string RESUME = "touch 480 257", RESTART = "touch 480 302", QUIT = "touch 480 347";
	const string CONTINUE = "touch 480 495", HIGH_SCORES = "touch 480 315";
	const string REMIX_LEVEL = "touch 630 390", REMIX_HINT = "touch 600 482", REMIX_PAUSE = "touch 480 482";
	const double LIMIT = ProgramTests.LIMIT;
	// Duo's slides: tile 1 right (1302 to 3102), tile 0 up (3102 to 0132), tile 2 left (0132 to 0123).
	static readonly string[] TILE_1_RIGHT = drag(384, 239, 200, 0, true), TILE_0_UP = drag(384, 335, 0, -100, true);

	/// <summary>The title skipped with Cross, then Level Select from the main menu.</summary>
	static void to_level_select(ProgramRun program)
	{
		Assert.True(program.Reaches("Title", LIMIT), program.screens);
		program.Give("press Cross", "unpress Cross", "press Cross", "unpress Cross");
		Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
		program.Give(ProgramTests.LEVEL_SELECT_BUTTON, "release");
		Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
	}

	/// <summary>A level started: its screen, the countdown over it, then its screen again for play.</summary>
	static void to_gameplay(ProgramRun program, params string[] input)
	{
		program.Give(input);
		Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);
		Assert.True(program.Reaches("ComposeYourself", LIMIT), program.screens);
		Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);
	}

	/// <summary>
	/// A finger put on the tile at (x, y), moved by (dx, dy) pixels and lifted at once or after a
	/// pause; first a wait, so that the press is not the second of a double click after a tap.
	/// </summary>
	static string[] drag(int x, int y, int dx, int dy, bool pause)
	{
		string[] moves = { "wait 70", "touch " + x + " " + y, "touch " + (x + Math.Sign(dx) * 20) + " " + (y + Math.Sign(dy) * 20), "touch " + (x + dx) + " " + (y + dy) };
		return moves.Concat(pause ? new[] { "wait 20", "release" } : new[] { "release" }).ToArray();
	}

	/// <summary>Duo played from Level Select and solved, the reveal skipped: its Summary.</summary>
	static void solve_duo(ProgramRun program)
	{
		to_gameplay(program, PLAY_LEVEL, "release");
		program.Give(TILE_1_RIGHT);
		program.Give(TILE_0_UP);
		program.Give(drag(576, 335, -60, 0, false));
		Assert.True(program.Reaches("SkipTriumph", LIMIT), program.screens);
		program.Give(SKIP, "release");
		Assert.True(program.Reaches("Summary", LIMIT), program.screens);
	}

	/// <summary>The lights lit on the Summary.</summary>
	static string summary()
	{
		GUIScreen screen = GUIManager.instance["Summary"];
		return string.Join(",", new[] { "gold", "silver", "bronze", "none", "better", "equals", "worse" }.Where(n => screen.FindComponent<GUIButton>(n).active));
	}

	/// <summary>The rows the high-score screen holds: rank, name, and * for the player's.</summary>
	static string rows()
	{
		var entries = (HighScoreEntry[])typeof(GUIHighScores).GetField("m_entries", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GUIManager.instance["High Scores"].FindComponent<GUIHighScores>("scores"));
		return string.Join(", ", entries.Where(e => e.isSet).Select(e => e.rank + ". " + e.playerName + (e.isPlayers ? " *" : "")));
	}

	static string table() { return string.Join(", ", Enumerable.Range(0, TheGame.instance.GetHighScores("Duo").count).Select(i => TheGame.instance.GetHighScores("Duo")[i].playerName)); }
	static string box() { return GUIManager.instance["CongratulationsHighScore"].FindComponent<GUITextBox>("box").displayText; }

	static string layout() { return TheGame.instance.level == null ? "" : TheGame.instance.level.board.layout; }
	static bool playing() { return TheGame.instance.level.music.Playing; }
	static string time() { return TheGame.instance.level.gameplayTime.ToString(CultureInfo.InvariantCulture); }

	/// <summary>The award lights lit on Duo's screen.</summary>
	static string lit()
	{
		GUIScreen screen = GUIManager.instance["Duo Game"];
		return string.Join(",", new[] { "gold", "silver", "bronze", "best" }.Where(n => screen.FindComponent<GUIButton>(n).active));
	}

	/// <summary>
	/// The level's composition: the first note of each bar of each row, '-' for a bar left out; Duo's
	/// 4 bars play the board's 2 columns twice.
	/// </summary>
	static string bars(Music music)
	{
		var tracks = (IList)typeof(DirectComposition).GetField("m_trackInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(music.CurrentComposition);
		return string.Join(" / ", tracks.Cast<object>().Where(t => (bool)t.GetType().GetField("isGameplay").GetValue(t)).Select(t =>
			string.Join(" ", ((DirectBar[])t.GetType().GetField("bars").GetValue(t)).Select(b => b == null ? "-" : b[0].MidiNote.NoteNumber.ToString()))));
	}

	static string bars() { return bars(TheGame.instance.level.music); }
	static string fe_bars() { return bars(FrontEndMusic.instance.music); }

	/// <summary>Where Level Select's board draws the play head: the left edge of its quad.</summary>
	static string head()
	{
		object quad = typeof(MusicBoard).GetField("m_playheadVertexBuffer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GUIManager.instance["Level Select"].FindComponent<GUIBoard>().board);
		return ((UnityShim.Rect)quad.GetType().GetProperty("rect").GetValue(quad)).x.ToString(CultureInfo.InvariantCulture);
	}

	[Fact]
	public void ATapSelectsAnUnlockedLevelShowingItsNameAndTimesALockedOneStaysUnselectedPlayStartsItAndRestartClearsItsProgress()
	{
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			Assert.Equal("Duo", program.LabelText("Level Select", "name"));
			Assert.Equal("Or 00:10, Argent 00:20, Bronze 00:40, Record  - ", string.Join(", ",
				new[] { "gold", "silver", "bronze", "best" }.Select(n => program.LabelText("Level Select", n))));
			// Quintet is locked until Duo is won: PLAY after a tap on it starts Duo.
			to_gameplay(program, QUINTET_TILE, "release", PLAY_LEVEL, "release");
			Assert.Equal("Duo", program.Eval(() => TheGame.instance.levelDescription.name));
			// Progress, saved on the way out: a tile moved and the time run.
			program.Give(TILE_1_RIGHT);
			Assert.True(program.Until(() => layout() == "3102", LIMIT), program.Eval(layout));
			program.Give(PAUSE, "release", QUIT, "release", YES, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			// RESTART starts the level again from its shipped layout, without offering the save.
			to_gameplay(program, RESTART_LEVEL, "release");
			Assert.EndsWith("Level Select, Duo Game, ComposeYourself, Duo Game", program.screens);
			Assert.Equal("1302", program.Eval(layout));
		});

		// Once Duo is won, Quintet is unlocked and, the last level reached, selected; a tap selects Duo.
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			Assert.Equal("Quintet", program.LabelText("Level Select", "name"));
			Assert.Equal("Or 00:20", program.LabelText("Level Select", "gold"));
			program.Give(DUO_TILE, "release");
			Assert.True(program.Until(() => StringManager.instance.Parse("<LevelName> <goldTime>") == "Duo 00:10", LIMIT));
		}, "<SaveData><version>9</version><currentLevel>1</currentLevel><levelsUnlocked>3</levelsUnlocked><highScoreTables/></SaveData>");

		// A saved current level past the last one selects the last level.
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			Assert.Equal("Quintet", program.LabelText("Level Select", "name"));
		}, "<SaveData><version>9</version><currentLevel>2</currentLevel><levelsUnlocked>3</levelsUnlocked><highScoreTables/></SaveData>");
	}

	[Fact]
	public void AfterTheCountdownTilesSlideIntoTheHoleByDragAndFlickNotByAShortDragTheMusicFollowsTheBoardAndTheSolvedBoardEndsInSkipTriumph()
	{
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			program.Give(PLAY_LEVEL, "release");
			Assert.True(program.Reaches("ComposeYourself", LIMIT), program.screens);
			Assert.Contains(program.LabelText("ComposeYourself", "countDown"), new[] { "4", "3", "2", "1" });
			Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);
			// Play: gold's light is lit, and the music plays, with no tile home no bar of the rows.
			Assert.Equal("gold", program.Eval(lit));
			Assert.True(program.Until(playing, LIMIT));
			Assert.Equal("- - - - / - - - -", program.Eval(bars));

			// Tile 1 pushed two thirds of the way right, short of the three quarters a slide takes,
			// held and let go, springs back; PLAY stops the music, and starts it again.
			program.Give(drag(384, 239, 125, 0, true));
			program.Give(PLAY, "release");
			Assert.True(program.Until(() => !playing(), LIMIT));
			Assert.Equal("1302", program.Eval(layout));
			// LOOP turns the repeat off.
			program.Give(PLAY, "release", LOOP, "release");
			Assert.True(program.Until(() => playing() && !TheGame.instance.level.music.Repeat, LIMIT));

			// Dragged all the way, tiles 1 and 0 slide into the hole: the top row is home, a mini
			// win, and its two bars join the music.
			program.Give(TILE_1_RIGHT);
			Assert.True(program.Until(() => layout() == "3102", LIMIT), program.Eval(layout));
			Assert.Equal("- 74 - 74 / - - - -", program.Eval(bars));
			program.Give(TILE_0_UP);
			Assert.True(program.Until(() => layout() == "0132", LIMIT), program.Eval(layout));
			Assert.True(program.Until(() => StringManager.instance.Parse("<MiniWinWon>/<MiniWinAvailable>") == "1/1", LIMIT));
			Assert.Equal("72 74 72 74 / - - - -", program.Eval(bars));
			// The top row's mute button leaves its bars out.
			program.Give(MUTE_ROW_0, "release");
			Assert.True(program.Until(() => bars() == "- - - - / - - - -", LIMIT), program.Eval(bars));

			// A flick, 60 pixels at once and let go, carries tile 2 left into the hole: solved, every
			// row unmuted and in the music, then SkipTriumph, whose SKIP skips the reveal.
			program.Give(drag(576, 335, -60, 0, false));
			Assert.True(program.Reaches("SkipTriumph", LIMIT), program.screens);
			Assert.Equal("0123", program.Eval(layout));
			Assert.Equal("72 74 72 74 / 64 65 64 65", program.Eval(bars));
			program.Give(SKIP, "release");
			Assert.True(program.Reaches("Summary", LIMIT), program.screens);
		});
	}

	[Fact]
	public void AHintAskedForAndAcceptedSolvesTheChosenTileAddsThePenaltyAndUsesAHintWhileTheLitAwardLightMovesOnNoCancels()
	{
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			to_gameplay(program, PLAY_LEVEL, "release");
			Assert.Equal("gold", program.Eval(lit));
			program.Give(HINT, "release");
			Assert.True(program.Reaches("AreYouSureHint", LIMIT), program.screens);
			Assert.Equal("Utiliser un indice pour 10 secondes ?", program.LabelText("AreYouSureHint", "title"));
			Assert.Equal("Indices restants : 4", program.LabelText("AreYouSureHint", "hints"));
			// NO: back to play, nothing spent.
			program.Give(NO, "release");
			Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);
			Assert.Equal("1302", program.Eval(layout));
			Assert.Equal("Indices restants : 4", program.LabelText("AreYouSureHint", "hints"));

			// YES, then tile 0 chosen (tile 1, the first unsolved, is offered) and OK: tile 0 is put
			// home, 10 seconds are added and a hint is spent. The time is past gold's 10 seconds, so
			// silver's light is lit.
			double before = double.Parse(program.Eval(time), CultureInfo.InvariantCulture);
			program.Give(HINT, "release", YES, "release");
			Assert.True(program.Reaches("UseHint", LIMIT), program.screens);
			program.Give("touch 384 335", "release", OK, "release");
			// The used hint's cue, its penalty (mistake_lost.wav), sounds on one of TheAudioManager's players.
			Assert.True(program.Until(() => TheAudioManager.instance.m_audioSources.Any(s => s.isPlaying && s.clip.name == "mistake_lost"), LIMIT), "no cue for the hint");
			Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);
			double after = double.Parse(program.Eval(time), CultureInfo.InvariantCulture);
			Assert.Equal("0132", program.Eval(layout));
			Assert.InRange(after - before, 10, 20);
			Assert.Equal("Indices restants : 3", program.LabelText("AreYouSureHint", "hints"));
			Assert.True(program.Until(() => lit() == "silver", LIMIT), program.Eval(lit));

			// A second hint, on tile 2, solves the board past silver's 20 seconds: bronze is lit.
			program.Give(HINT, "release", YES, "release");
			Assert.True(program.Reaches("UseHint", LIMIT), program.screens);
			program.Give("touch 576 335", "release", OK, "release");
			Assert.True(program.Reaches("SkipTriumph", LIMIT), program.screens);
			Assert.Equal("0123", program.Eval(layout));
			Assert.True(program.Until(() => lit() == "bronze", LIMIT), program.Eval(lit));
		});
	}

	[Fact]
	public void PauseResumesRestartsAfterYesAndQuitsAfterYesSavingTheLevelWhichThenContinuesFromTheSavedTimeAndLayout()
	{
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			to_gameplay(program, PLAY_LEVEL, "release");
			program.Give(TILE_1_RIGHT);
			Assert.True(program.Until(() => layout() == "3102", LIMIT), program.Eval(layout));
			program.Give(PAUSE, "release");
			Assert.True(program.Reaches("Pause Menu", LIMIT), program.screens);
			program.Give(RESUME, "release");
			Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);

			// Restart, NO: the pause menu again; restart, YES: the countdown over the shipped layout.
			program.Give(PAUSE, "release", RESTART, "release");
			Assert.True(program.Reaches("AreYouSure", LIMIT), program.screens);
			program.Give(NO, "release");
			Assert.True(program.Reaches("Pause Menu", LIMIT), program.screens);
			Assert.Equal("3102", program.Eval(layout));
			program.Give(RESTART, "release", YES, "release");
			Assert.True(program.Reaches("ComposeYourself", LIMIT), program.screens);
			Assert.Equal("1302", program.Eval(layout));
			Assert.True(program.Reaches("Duo Game", LIMIT), program.screens);

			// Quit, YES: the level is saved with its layout and time, and Level Select comes back.
			program.Give(TILE_1_RIGHT);
			Assert.True(program.Until(() => layout() == "3102", LIMIT), program.Eval(layout));
			program.Give(PAUSE, "release", QUIT, "release");
			Assert.True(program.Reaches("AreYouSure", LIMIT), program.screens);
			program.Give(YES, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Contains("<boardLayout>3102</boardLayout>", File.ReadAllText(ProgramTests.SAVE));
			string saved = program.Eval(() => TheGame.instance.GetLevelDescription(0).gameTime.ToString(CultureInfo.InvariantCulture));

			// Chosen again, the level offers to continue; YES resumes it at the saved time and layout.
			program.Give(PLAY_LEVEL, "release");
			Assert.True(program.Reaches("ContinueFromSave", LIMIT), program.screens);
			program.Give(YES, "release");
			Assert.True(program.Reaches("ComposeYourself", LIMIT), program.screens);
			Assert.Equal("3102", program.Eval(layout));
			Assert.Equal(saved, program.Eval(time));
		});
	}

	[Fact]
	public void ASolvedLevelShowsItsMedalAndBestTakesANameOf3To30CharactersIntoItsTableShownBestFirstAndSavesProgressTheNextStartReads()
	{
		string save = null;
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			solve_duo(program);
			// A few seconds: under gold's 10, and better than no best at all.
			Assert.Equal("gold,better", program.Eval(summary));
			Assert.Equal("Ancien record --:--", program.LabelText("Summary", "best"));
			program.Give(CONTINUE, "release");
			Assert.True(program.Reaches("CongratulationsHighScore", LIMIT), program.screens);
			// 2 characters are too few, 31 too many: each warns, then the dialog asks again.
			program.Give("text AB");
			Assert.True(program.Until(() => box() == "Le nom doit avoir au moins 3 caractères", LIMIT), program.Eval(box));
			program.Give("text " + new string('x', 31));
			Assert.True(program.Until(() => box() == "Le nom peut avoir au plus 30 caractères", LIMIT), program.Eval(box));
			program.Give("text Ada" + new string('x', 27));
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Equal("Quintet", program.LabelText("Level Select", "name"));

			// The table of the level tapped last, from the main menu: best time first, the player's marked.
			program.Give(DUO_TILE, "release");
			Assert.True(program.Until(() => StringManager.instance.Parse("<LevelName>") == "Duo", LIMIT));
			program.Give(ProgramTests.BACK_BUTTON, "release");
			Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
			program.Give(HIGH_SCORES, "release");
			Assert.True(program.Reaches("High Scores", LIMIT), program.screens);
			Assert.Equal("Duo", program.LabelText("High Scores", "level"));
			Assert.Equal("1. Ada" + new string('x', 27) + " *, 2. ANA, 3. BEN", program.Eval(rows));
			program.Give("quit");
			Assert.True(program.Ends(LIMIT), "Main did not return");
			save = File.ReadAllText(ProgramTests.SAVE);
		});
		// Saved: Quintet unlocked and selected, Duo won with its best and no game in progress.
		Assert.Contains("<currentLevel>1</currentLevel>", save);
		Assert.Contains("<levelsUnlocked>3</levelsUnlocked>", save);
		Assert.Contains("<levelName>Duo</levelName>", save);
		Assert.Contains("<isWon>true</isWon>", save);
		Assert.Contains("<boardLayout />", save);
		Assert.DoesNotContain("<boardLayout>0123</boardLayout>", save);

		// Read back: Duo's best and table; played again and the name cancelled, the table stays.
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			Assert.Equal("Quintet", program.LabelText("Level Select", "name"));
			program.Give(DUO_TILE, "release");
			Assert.True(program.Until(() => StringManager.instance.Parse("<LevelName>") == "Duo", LIMIT));
			Assert.StartsWith("Record 00:0", program.LabelText("Level Select", "best"));
			solve_duo(program);
			program.Give(CONTINUE, "release");
			Assert.True(program.Reaches("CongratulationsHighScore", LIMIT), program.screens);
			program.Give("cancel");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Equal("Ada" + new string('x', 27) + ", ANA, BEN", program.Eval(table));
		}, save);
	}

	[Fact]
	public void ALevelWonWithoutAPlaceInItsFullTableIsLeftWithNoGameInProgress()
	{
		string scores = string.Concat(Enumerable.Repeat("<HighScoreEntry><playerName>ANA</playerName><time>1</time><isPlayers>false</isPlayers></HighScoreEntry>", HighScoreTable.MAX_ENTRIES));
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			solve_duo(program);
			program.Give(CONTINUE, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.DoesNotContain("<boardLayout>0123</boardLayout>", File.ReadAllText(ProgramTests.SAVE));
			// Played again, it starts afresh rather than offering to continue the solved board.
			to_gameplay(program, DUO_TILE, "release", PLAY_LEVEL, "release");
			Assert.Equal("1302", program.Eval(layout));
		}, "<SaveData><version>9</version><currentLevel>0</currentLevel><levelsUnlocked>1</levelsUnlocked><highScoreTables><HighScoreTable><name>Duo</name><m_entries>" + scores + "</m_entries></HighScoreTable></highScoreTables></SaveData>");
	}

	[Fact]
	public void AWonLevelsRemixSwapsADraggedTileMutesADoubleTappedOnePlaysTheBoardAsLaidSavesLayoutAndMutesForTheNextRemixWhereHintShuffles()
	{
		string save = "<SaveData><version>9</version><currentLevel>0</currentLevel><levelsUnlocked>3</levelsUnlocked><highScoreTables/><levels><LevelSaveData>" +
			"<levelName>Duo</levelName><personalBest>5</personalBest><isWon>true</isWon><gameTime>0</gameTime><hintsRemaining>4</hintsRemaining><miniWinMask>0</miniWinMask></LevelSaveData></levels></SaveData>";
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			program.Give(REMIX_LEVEL, "release");
			Assert.True(program.Reaches("Duo Remix", LIMIT), program.screens);
			Assert.True(program.Until(() => layout() == "0123" && playing(), LIMIT), program.Eval(layout));
			Assert.Equal("72 74 72 74 / 64 65 64 65", program.Eval(bars));
			// Tile 0 dragged onto tile 1 swaps them; a double tap mutes tile 3, bottom right.
			program.Give(TILE_1_RIGHT);
			program.Give("wait 70", "touch 576 335", "release", "wait 5", "touch 576 335", "release");
			Assert.True(program.Until(() => bars() == "74 72 74 72 / 64 - 64 -", LIMIT), program.Eval(bars));
			Assert.Equal("1023", program.Eval(layout));
			program.Give(REMIX_PAUSE, "release", QUIT, "release", YES, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			save = File.ReadAllText(ProgramTests.SAVE);
		}, save);
		Assert.Contains("<remixLayout>1023</remixLayout>", save);
		Assert.Contains("<remixMutePieceState>3</remixMutePieceState>", save);

		// Started again, the remix comes back as left; HINT shuffles it, the mute going along.
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			program.Give(REMIX_LEVEL, "release");
			Assert.True(program.Reaches("Duo Remix", LIMIT), program.screens);
			Assert.True(program.Until(() => layout() == "1023" && playing(), LIMIT), program.Eval(layout));
			Assert.Equal("74 72 74 72 / 64 - 64 -", program.Eval(bars));
			// A shuffle may deal the same layout: three make that all but impossible.
			program.Give(REMIX_HINT, "release", "wait 30", REMIX_HINT, "release", "wait 30", REMIX_HINT, "release");
			Assert.True(program.Until(() => layout() != "1023", LIMIT), program.Eval(layout));
			Assert.Equal("3", program.Eval(() => TheGame.instance.level.board.mutePieces));
		}, save);
	}

	[Fact]
	public void OnceEveryLevelIsWonTheLevelSelectTilesSlideAlsoBackFromALevelTheFrontEndRowsFollowThemThePlayHeadMovesAsItPlaysAndTheLayoutIsSaved()
	{
		string save = "<SaveData><version>9</version><currentLevel>0</currentLevel><levelsUnlocked>7</levelsUnlocked><highScoreTables/><levels><LevelSaveData>" +
			"<levelName>Duo</levelName><personalBest>5</personalBest><isWon>true</isWon><gameTime>0</gameTime><hintsRemaining>4</hintsRemaining><miniWinMask>0</miniWinMask></LevelSaveData><LevelSaveData>" +
			"<levelName>Quintet</levelName><personalBest>9</personalBest><isWon>true</isWon><gameTime>0</gameTime><hintsRemaining>4</hintsRemaining><miniWinMask>0</miniWinMask></LevelSaveData></levels></SaveData>";
		ProgramTests.run("fr-FR", program =>
		{
			to_level_select(program);
			// Shipped as 0132: the top row is home and plays, the bottom row waits for tile 2.
			Assert.True(program.Until(() => FrontEndMusic.instance.playing && fe_bars() == "69 71 - - / - - - - / - - - - / - - - -", LIMIT), program.Eval(fe_bars));
			string before = program.Eval(head);
			System.Threading.Thread.Sleep(500);
			Assert.NotEqual(before, program.Eval(head));
			// Back from a level (a remix of Duo, 5 seconds long, left through the pause menu, its last
			// press a single click), tile 2 slid left into the hole: solved, and the bottom row joins in.
			program.Give(REMIX_LEVEL, "release", "wait 300", REMIX_PAUSE, "release", QUIT, "release", "wait 70", YES, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			program.Give(drag(528, 206, -96, 0, true));
			Assert.True(program.Until(() => fe_bars() == "69 71 - - / 64 66 - - / - - - - / - - - -", LIMIT), program.Eval(fe_bars));
			// Saved on leaving a level, here the remix again.
			program.Give(REMIX_LEVEL, "release", "wait 60", REMIX_PAUSE, "release", QUIT, "release", YES, "release");
			Assert.True(program.Reaches("Duo Remix", LIMIT), program.screens);
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Contains("<levelSelectBoardLayout>0123</levelSelectBoardLayout>", File.ReadAllText(ProgramTests.SAVE));
		}, save);
	}
}
