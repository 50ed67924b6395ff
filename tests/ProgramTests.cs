using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// The program as AppMain.Main runs it, on the shipped Application/ data, driven through the PSM
/// stand-in's standard-input commands. It runs in an application domain of its own: its statics
/// (TheGame, GUIManager, the resources, the playback thread Term ends) are then its own, and the
/// music tests keep theirs. It shares their collection so that the two never run at once.
/// </summary>
[Collection("Music")]
public class ProgramTests
{
	// Pixels of the 960x544 screen over the buttons laid out on the 1280x720 design screen.
	internal const string LEVEL_SELECT_BUTTON = "touch 480 227", BACK_BUTTON = "touch 480 452";
	internal const double LIMIT = 60;     // seconds for any one step, for a loaded machine
	internal const string SAVE = "/Documents/savedata.bin";

	[Fact]
	public void FromTheTitleToTheMainMenuWithItsMusicThenByTouchAndPadToTheScreensTheButtonsNameAndOutThroughTerm()
	{
		// The device's language is French.
		run("fr-FR", program =>
		{
			Assert.True(program.Reaches("Title", LIMIT), program.screens);
			// The slideshow ends in its end logic: the main menu, whose request starts the
			// overture's background part on the players.
			Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
			Assert.True(program.HearsTheOverture(LIMIT), "no voice of the overture's samples");

			program.Give(LEVEL_SELECT_BUTTON, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Equal("Sélection du niveau", program.LabelText("Level Select", "title"));

			// On the main menu Down selects the top button and then the next one down, Cross presses
			// it; Circle is Back, which presses the screen's POP_SCREEN button.
			program.Give(BACK_BUTTON, "release");
			Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
			program.Give("press Down", "unpress Down", "press Down", "unpress Down", "press Cross", "unpress Cross");
			Assert.True(program.Reaches("High Scores", LIMIT), program.screens);
			program.Give("press Circle", "unpress Circle");
			Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
			Assert.Equal("Title, Main Menu, Level Select, Main Menu, Main Menu, High Scores, Main Menu", program.screens);

			// quit aborts the main thread: AppMain catches it and runs Term, which pops the
			// screens, ends the music and joins the playback thread; then Main returns.
			program.Give("quit");
			Assert.True(program.Ends(LIMIT), "Main did not return");
			Assert.Null(program.error);
			Assert.Equal("0 screens, no music, playback thread stopped", program.AfterTerm());
		});
	}

	[Fact]
	public void AnInputThatEndsAtOnceQuitsThroughTermBeforeTheOnlinePartHasOpened()
	{
		// The first CheckEvents closes the app, before the sixth update opens the online part.
		run(null, program =>
		{
			program.Give(null);
			Assert.True(program.Ends(LIMIT), "Main did not return");
			Assert.Null(program.error);
			Assert.Equal("0 screens, no music, playback thread stopped", program.AfterTerm());
		});
	}

	[Fact]
	public void ACorruptSaveIsReportedInTheErrorWindowAndDeletedAndTheGameGoesOnFresh()
	{
		run("fr-FR", program =>
		{
			// Once the main menu is reached, the window opens over it with the message in its box.
			Assert.True(program.Reaches("Main Menu", LIMIT), program.screens);
			// The window is made modal a moment before its box is filled, on the program's thread.
			Assert.True(program.Until(() => modal() == "Error" && error_text() != "", LIMIT), program.Eval(modal));
			Assert.Equal("Votre sauvegarde était endommagée et a été réinitialisée.", program.Eval(error_text));
			Assert.False(File.Exists(SAVE));
			// OK closes it; the menus work, Duo alone unlocked.
			program.Give("touch 480 452", "release");
			Assert.True(program.Until(() => modal() == "", LIMIT), program.Eval(modal));
			program.Give(LEVEL_SELECT_BUTTON, "release");
			Assert.True(program.Reaches("Level Select", LIMIT), program.screens);
			Assert.Equal("1", program.Eval(() => TheGame.instance.levelsUnlocked.ToString()));
		}, "not a save");
	}

	static string error_text()
	{
		return GUIManager.instance["Error"].FindComponent<GUITextBox>("box").displayText ?? "";
	}

	static string modal()
	{
		var screen = (GUIScreen)typeof(GUIManager).GetField("m_modal", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GUIManager.instance);
		return screen == null ? "" : screen.name;
	}

	/// <summary>
	/// Starts the program in a new application domain, with the given save or none, walks it, then
	/// ends and unloads it; the save the machine had before is put back.
	/// </summary>
	internal static void run(string culture, Action<ProgramRun> walk, string save = null)
	{
		byte[] kept = File.Exists(SAVE) ? File.ReadAllBytes(SAVE) : null;
		if (save != null) File.WriteAllText(SAVE, save); else File.Delete(SAVE);
		AppDomain domain = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
		var program = (ProgramRun)domain.CreateInstanceAndUnwrap(typeof(ProgramRun).Assembly.FullName, typeof(ProgramRun).FullName);
		try
		{
			program.Start(culture);
			walk(program);
		}
		finally
		{
			// The end of the input is a quit too; unloading ends whatever a failed step left running.
			program.Give(null);
			AppDomain.Unload(domain);
			if (kept != null) File.WriteAllBytes(SAVE, kept); else File.Delete(SAVE);
		}
	}
}

/// <summary>Runs AppMain.Main on a thread of its own, in the application domain it is created in.</summary>
public class ProgramRun : MarshalByRefObject
{
	readonly BlockingCollection<string> m_input = new BlockingCollection<string>();
	readonly List<string> m_screens = new List<string>();
	int m_seen;
	Thread m_main;

	/// <summary>The standard input: the lines given, then its end once given null.</summary>
	class Input : TextReader
	{
		readonly BlockingCollection<string> m_lines;
		public Input(BlockingCollection<string> lines) { m_lines = lines; }
		public override string ReadLine()
		{
			string line;
			return m_lines.TryTake(out line, Timeout.Infinite) ? line : null;
		}
	}

	public override object InitializeLifetimeService() { return null; }

	/// <summary>The screens that came on top, in order: GUIScreen asks for its music then.</summary>
	public string screens { get { lock (m_screens) return string.Join(", ", m_screens); } }
	public string error { get; private set; }

	public void Start(string culture)
	{
		if (culture != null) CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture);
		Console.SetIn(new Input(m_input));
		GUIScreen.MusicRequestEvent += (sender, e) => { lock (m_screens) m_screens.Add(((GUIScreen)sender).name); };
		m_main = new Thread(() =>
		{
			try { SlidinBeats.AppMain.Main(new string[0]); }
			catch (Exception e) { error = e.ToString(); }
		});
		m_main.Start();
	}

	public void Give(params string[] lines)
	{
		if (lines == null) { m_input.CompleteAdding(); return; }
		foreach (string line in lines) m_input.Add(line);
	}

	/// <summary>Waits for the screen to come on top after those already reached.</summary>
	public bool Reaches(string screen, double seconds)
	{
		return until(seconds, () =>
		{
			lock (m_screens)
			{
				int i = m_screens.IndexOf(screen, m_seen);
				if (i >= 0) m_seen = i + 1;
				return i >= 0;
			}
		});
	}

	/// <summary>A voice of the overture's sound font on one of TheAudioManager's players.</summary>
	public bool HearsTheOverture(double seconds)
	{
		return until(seconds, () => TheAudioManager.instance.m_audioSources.Any(s => s.isPlaying && (s.clip.name == "lead" || s.clip.name == "bass")));
	}

	/// <summary>The label's text as it is shown: localised, with its tags replaced.</summary>
	public string LabelText(string screen, string label)
	{
		return StringManager.instance.Parse(GUIManager.instance[screen].FindComponent<GUILabel>(label).labelText.localised);
	}

	/// <summary>Runs the function here, in the program's domain, and returns its text.</summary>
	public string Eval(Func<string> function)
	{
		return function();
	}

	/// <summary>Waits for the condition, tested here, in the program's domain.</summary>
	public bool Until(Func<bool> condition, double seconds)
	{
		return until(seconds, condition);
	}

	/// <summary>Waits for Main to return.</summary>
	public bool Ends(double seconds)
	{
		return m_main.Join(TimeSpan.FromSeconds(seconds));
	}

	public string AfterTerm()
	{
		object worker = typeof(DirectComposition).GetField("ms_worker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		var thread = (Thread)worker.GetType().GetField("m_workerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(worker);
		return string.Format("{0} screens, {1}, playback thread {2}", GUIManager.instance.activeScreenCount,
			FrontEndMusic.instance.music == null ? "no music" : "music", thread.IsAlive ? "running" : "stopped");
	}

	static bool until(double seconds, Func<bool> condition)
	{
		var clock = Stopwatch.StartNew();
		while (!condition())
		{
			if (clock.Elapsed.TotalSeconds > seconds) return false;
			Thread.Sleep(5);
		}
		return true;
	}
}
