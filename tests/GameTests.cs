/*
 * Tests drive the game's process-wide managers directly, without starting the program. They cover
 * GUIManager's screen stack, a SaveData XML round trip and its version check, HighScoreTable's
 * ordering and capacity, SummaryScreen's medal thresholds, StringManager's tag handlers and
 * Preloads' idle-update subscription. Private members are reached through reflection. A test that
 * registers shared state, such as a string handler, removes it again before it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Xunit;

// The game's managers are process-wide singletons, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
	/// <summary>
	/// As a static constructor, this runs once, before the first GameTests instance is made, so
	/// every test finds the serializer ready.
	/// </summary>
	static GameTests()
	{
		// The SaveData serializer, as BeatSliderResources.Register makes it at startup.
		Overture.Load();
	}

	[Fact]
	public void ScreensChangeOnFlushAndGotoLeavesOnlyTheNamedScreen()
	{
		var gui = new GUIManager();
		var menu = new GUIScreen { name = "Main Menu" };
		var levels = new GUIScreen { name = "Level Select" };
		var scores = new GUIScreen { name = "High Scores" };
		// Screens are later looked up by the name each one carries.
		gui.AddScreenResources(new Resource[] { menu, levels, scores });

		gui.GotoScreen("Main Menu");        // an empty stack takes a goto at once
		Assert.Same(menu, gui.topMost);
		gui.PushScreen("Level Select");
		Assert.Same(menu, gui.topMost);     // a push waits for the flush
		gui.Flush();
		Assert.Same(levels, gui.topMost);
		Assert.True(levels.instantiated);
		gui.PopScreen();
		gui.Flush();
		Assert.Same(menu, gui.topMost);
		Assert.False(levels.instantiated);  // a popped screen lets its resources go
		gui.PushScreen("Level Select");
		gui.Flush();
		// The stack is not empty here, so the goto is queued, and the Update below is enough to
		// apply it.
		gui.GotoScreen("High Scores");      // every screen is popped, then the new one pushed, in one frame
		gui.Update();
		Assert.Equal(1, gui.activeScreenCount);
		Assert.Same(scores, gui.topMost);
		Assert.False(menu.instantiated);
		Assert.False(levels.instantiated);
	}

	[Fact]
	public void ASaveIsWrittenReadBackAndReappliedToItsLevel()
	{
		var level = new LevelDescription2 { name = "Overture", CURRENT_BOARD_LAYOUT = "012345867", CURRENT_REMIX_LAYOUT = "876543210",
			REMIX_MUTE_PIECE_STATE = "34", REMIX_MUTE_LIGHT_STATE = 5, personalBest = 42.5f, isWon = true, gameTime = 12f, hintsRemaining = 2 };
		var table = new HighScoreTable { name = "Overture" };
		table.Add("ABC", 42.5f, true);
		var save = new SaveData { currentLevel = 1, levelsUnlocked = 3, highScoreTables = new[] { table }, levelSelectBoardLayout = "10" };
		// The level's layouts, mute states, best, win flag, time and hints are captured here and
		// written back by Reapply below.
		save.levels.Add(new LevelSaveData(level));

		XmlSerializer serializer = XmlManager.instance.GetSerializer(typeof(SaveData));
		var stream = new MemoryStream();
		serializer.Serialize(stream, save);
		// The stream is rewound so that Deserialize reads from the start, not from where Serialize
		// stopped.
		stream.Position = 0;
		var read = (SaveData)serializer.Deserialize(stream);

		Assert.Equal(1, read.currentLevel);
		// levelsUnlocked is compared as a uint, as is REMIX_MUTE_LIGHT_STATE further down.
		Assert.Equal(3u, read.levelsUnlocked);
		Assert.Equal("10", read.levelSelectBoardLayout);
		Assert.Equal("Overture", read.highScoreTables[0].name);
		Assert.Equal("ABC", read.highScoreTables[0][0].playerName);
		Assert.True(read.highScoreTables[0][0].isPlayers);
		var again = new LevelDescription2 { name = "Overture" };
		read.levels[0].Reapply(again);
		Assert.Equal("012345867", again.CURRENT_BOARD_LAYOUT);
		Assert.Equal("876543210", again.CURRENT_REMIX_LAYOUT);
		Assert.Equal("34", again.REMIX_MUTE_PIECE_STATE);
		Assert.Equal(5u, again.REMIX_MUTE_LIGHT_STATE);
		Assert.Equal(42.5f, again.personalBest);
		Assert.True(again.isWon);
		Assert.Equal(12f, again.gameTime);
		Assert.Equal(2, again.hintsRemaining);
	}

	[Fact]
	public void ASaveOfAnotherVersionIsTreatedAsCorruptAndDeleted()
	{
		string file = Path.Combine(Path.GetTempPath(), "savedata.bin");
		using (var stream = File.Create(file))
		{
			XmlManager.instance.GetSerializer(typeof(SaveData)).Serialize(stream, new SaveData { version = 8 });
		}
		// Load reports failure and removes the file, so the next start does not meet the same save
		// again.
		Assert.False(SaveData.Load(file));
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void HighScoresKeepTheFastestTwentyInOrder()
	{
		var table = new HighScoreTable();
		// Add keeps the entries ordered from fastest to slowest and reports whether the time got
		// in.
		table.Add("B", 30f, false);
		table.Add("A", 10f, true);
		table.Add("C", 20f, false);
		Assert.Equal(new[] { 10f, 20f, 30f }, Enumerable.Range(0, table.count).Select(i => table[i].time));
		// Three entries plus 17 makes 20, with times running from 40 to 56, so 56 is the slowest.
		for (int i = 0; i < 17; ++i)
		{
			Assert.True(table.Add("X", 40f + i, false));    // any time gets in while there are fewer than 20
		}
		Assert.Equal(HighScoreTable.MAX_ENTRIES, table.count);
		Assert.False(table.IsWorthy(56f));                  // a tie with the slowest does not
		Assert.False(table.Add("Z", 60f, false));
		// A time of 5 enters at the front, and 56 drops off the end, leaving 55 as the slowest.
		Assert.True(table.Add("D", 5f, true));
		Assert.Equal(HighScoreTable.MAX_ENTRIES, table.count);
		Assert.Equal(5f, table[0].time);
		Assert.Equal(55f, table[table.count - 1].time);     // the slowest made room
	}

	[Fact]
	public void ASummaryMedalNeedsATimeUnderItsThresholdCheckedFromGoldDown()
	{
		// The constructor is skipped, so no screen resources are needed; only the description the
		// award reads is set.
		var summary = (SummaryScreen)FormatterServices.GetUninitializedObject(typeof(SummaryScreen));
		typeof(SummaryScreen).GetField("m_description", BindingFlags.NonPublic | BindingFlags.Instance)
			.SetValue(summary, new LevelDescription2 { goldTime = 10, silverTime = 20, bronzeTime = 40 });
		MethodInfo award = typeof(SummaryScreen).GetMethod("get_award", BindingFlags.NonPublic | BindingFlags.Instance);
		// A time equal to a threshold misses it: 10 falls to SILVER, 20 to BRONZE and 40 to NA.
		Assert.Equal("GOLD SILVER SILVER BRONZE BRONZE NA", string.Join(" ",
			new[] { 9.9f, 10f, 19.9f, 20f, 39.9f, 40f }.Select(time => award.Invoke(summary, new object[] { time }).ToString())));
	}

	[Fact]
	public void TagsInALabelsTextAreReplacedByTheirHandlers()
	{
		const string text = "Time <levelTimeMinutes>:<levelTimeSeconds> <newTime>";
		StringManager strings = StringManager.instance;
		strings.RegisterHandler("levelTimeMinutes", () => "03");
		strings.RegisterHandler("LEVELTIMESECONDS", () => "07");
		Assert.True(strings.ContainsTags(text));
		Assert.False(strings.ContainsTags("PLAY"));
		// Tags match in any case; a tag with no handler stays as written.
		Assert.Equal("Time 03:07 <newTime>", strings.Parse(text));
		strings.UnRegisterHandler("levelTimeMinutes");
		strings.UnRegisterHandler("levelTimeSeconds");
		// Unregistering matches names in any case too, so the handler registered as
		// LEVELTIMESECONDS is gone as well, and the text comes back unchanged.
		Assert.Equal(text, strings.Parse(text));
	}

	[Fact]
	public void PreloadsLoadOnIdleUpdatesOnceFromSetupUntilTeardown()
	{
		var preloads = new Preloads();
		FieldInfo idle = typeof(GUISlideShow).GetField("OnIdleUpdate", BindingFlags.NonPublic | BindingFlags.Static);
		// This counts the handlers in the static OnIdleUpdate delegate that belong to this
		// Preloads; a null delegate counts as none.
		Func<int> handlers = () => idle.GetValue(null) == null ? 0 : ((Delegate)idle.GetValue(null)).GetInvocationList().Count(d => d.Target == preloads);
		preloads.Setup(preloads);
		preloads.Setup(preloads);
		Assert.Equal(1, handlers());
		preloads.Teardown();
		Assert.Equal(0, handlers());
	}
}
