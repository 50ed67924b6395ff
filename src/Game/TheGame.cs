/*
 * A lazily created singleton that drives the game. Its constructor takes the loaded game
 * description from the static resourceLoader, which must be assigned before instance is first
 * read, and then sets up screens, the default skin, front-end music and sound effects. OnUpdate is
 * the per-frame loop: it ticks time, GUI, controls, audio and the current level. It also runs the
 * level load that LoadLevel and LoadRemix only queue, once no GUI screen is active. Level unlock
 * state lives in levelsUnlocked as a bit mask with one bit per level index, and high-score tables
 * are found by level name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityShim;
using Event = UnityShim.Event;
using EventType = UnityShim.EventType;
using KeyCode = UnityShim.KeyCode;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography;
using Sce.PlayStation.Core.Audio;
using Online;
using Object = UnityEngine.Object;
using Sce.PlayStation.Core;
using SoundEnginePSM;
using Sce.PlayStation.Core.Graphics;

public class TheGame : Component
{
	public Level level
	{
		get { return m_level; }
	}

	/// <summary>
	/// This property is write-only. The constructor reads the loader once and then clears it, so
	/// the loader has to be set before the first access to instance.
	/// </summary>
	public static ResourceLoader resourceLoader
	{
		set
		{
			ms_resourceLoader = value;
		}
	}

	public int currentLevel
	{
		get
		{
			return m_currentLevel;
		}
		set
		{
			m_currentLevel = value;
		}
	}
	public int numLevels
	{
		get { return m_gameDesc.levels.resourceList.Count; }
	}

	public uint levelsUnlocked
	{
		get
		{
			return m_levelsUnlocked;
		}
		set
		{
			m_levelsUnlocked = value;
		}
	}

	public int maxCompletedLevel
	{
		get
		{
			// The result is one past the highest won index, not a count of won levels. For
			// example, if levels 0 and 3 are won, the result is 4; if none are won, it is 0.
			int level = 0;

			for(int i = 0; i < m_gameDesc.levels.Count; ++i)
			{
				var levelDesc = m_gameDesc.levels[i];
				if(levelDesc.isWon == true)
				{
					level = i + 1;
				}
			}

			return level;
		}
	}

	public LevelDescription2 levelDescription
	{
		get
		{
			return m_currentLevelDescription2;
		}
	}

	public GameSkinDescription defaultSkin
	{
		get
		{
			// This is the first skin in the description.
			return m_gameDesc.skins[0];
		}
	}

	public bool cheatsEnabled
	{
		get { return m_gameDesc.cheatsEnabled; }
	}

	public string highScoreGUIIcon
	{
		get { return m_gameDesc.highScoreIconGUIControl; }
	}

	public int hintsAvailable
	{
		get { return m_gameDesc.hintsPerLevel; }
	}

	public int hintPenalty
	{
		get { return m_gameDesc.hintPenalty; }
	}

    public static TheGame instance
    {
        get
        {
			// Locking on the type lets only one thread construct the singleton.
			lock (typeof(TheGame))
			{
				if (s_instance == null)
				{
					s_instance = new TheGame();
				}
			}
			return s_instance;
        }
    }

	void count_resources(Resource resource)
	{
		m_resourceCount++;
	}

    /// <summary>
    /// A value of -1 means no load is queued, because OnUpdate only acts when this is 0 or more.
    /// </summary>
    int m_queueLoadLevel = -1;
	bool m_queueLoadLevelReset;
	bool m_queueLoadLevelRemix;
	int m_currentLevel = -1;
	/// <summary>
	/// Bit 0 is set from the start, so level 0 is always unlocked.
	/// </summary>
	uint m_levelsUnlocked = 1;
	
    int m_ticks;
	LevelDescription2 m_currentLevelDescription2 = null;
	private bool audioAlive = true;
	System.Random m_random = new System.Random();
	
	TheGame() 
	{
		m_audioManager = TheAudioManager.instance;
		TheSoundManager.Init();

		// The constructor blocks until loading finishes, takes the description and then clears the
		// static loader.
		ms_resourceLoader.WaitLoaded();
		m_gameDesc = ms_resourceLoader.description;
		ms_resourceLoader = null;

		TheScaler.Instance.nativeResolution = m_gameDesc.nativeDeviceWidth;

		// The main-menu flag is set once any screen requests both a midi and a sound font. From
		// then on OnUpdate also updates ErrorWindow.
		GUIScreen.MusicRequestEvent += (sender, e) => 
		{
			FrontEndMusic.instance.SetMusic(e.midiResource, e.soundFontResource, this.maxCompletedLevel);
			if(e.midiResource != null && e.soundFontResource != null)
			{
				this.m_reachedMainMenu = true;
			}
		};

		GUIManager.instance.AddScreenResources(m_gameDesc.screens);
		// If the description names no initial screen, the screen named "Main Menu" is pushed
		// instead.
		if (m_gameDesc.initialScreen.resource != null)
			GUIManager.instance.PushScreen(m_gameDesc.initialScreen.resource.name);
		else
			GUIManager.instance.PushScreen("Main Menu");

		defaultSkin.Activate();
		defaultSkin.ForAllContainedResources((res) => {res.persistant = true;});

		var music = TheResourceManager.instance.GetResource(typeof(MidiResource), "merged_overture") as MidiResource;
		var sound_font = TheResourceManager.instance.GetResource(typeof(SoundFontResource), "overture") as SoundFontResource;
		FrontEndMusic.instance.SetMusic(music, sound_font, -1);

		if (m_gameDesc.soundEffects != null)
		{
			m_gameDesc.soundEffects.Activate();
			m_gameDesc.soundEffects.ForAllContainedResources((res) => { res.persistant = true; });
		}
	}
	
	public void LoadLevel(int levelIndex, bool reset)
	{
		// This only queues the load. OnUpdate performs it later through DoLoadLevel, and a second
		// call made before then replaces the queued index and flags.
		m_queueLoadLevel = levelIndex;
		m_queueLoadLevelReset = reset;
		m_queueLoadLevelRemix = false;
	}
	public void LoadRemix(int levelIndex, bool reset)
	{
		m_queueLoadLevel = levelIndex;
		m_queueLoadLevelReset = reset;
		m_queueLoadLevelRemix = true;
	}

	public void LoadLevel(int levelIndex)
	{
		LoadLevel(levelIndex, false);
	}

	public void DoLoadLevel(int levelIndex)
	{
		Debug.Log("Attempting to load level " + levelIndex);

		// Teardown runs in this order: front-end music stops, the old level stops, controls, time
		// and audio reset, the old level description deactivates and instantiated resources are
		// dumped. Only then is garbage collected.
		FrontEndMusic.instance.Stop();
		FrontEndMusic.instance.SetMusic(null, null, 0);

		if (m_level != null)
		{
			m_level.Stop();
            m_level = null;
		}

		TheControls.instance.Reset();
		TheTime.instance.StopLevel();
		TheAudioManager.instance.Reset();

		DeactivateLevel();
        TheResourceManager.instance.DumpInstantiatedResources();

		Debug.Log(string.Format("About to collect garbage: total memory = {0}", GC.GetTotalMemory(false)));

		GC.Collect();
		GC.WaitForPendingFinalizers();

		Debug.Log(string.Format("Just collected garbage: total memory = {0}", GC.GetTotalMemory(false)));

		// The second collection picks up objects released by the finalizers that ran after the
		// first one.
		GC.Collect();
		GC.WaitForPendingFinalizers();

		Debug.Log(string.Format("Just collected garbage: total memory = {0}", GC.GetTotalMemory(false)));

		m_currentLevel = levelIndex;
		// The index is used to read the levels list directly, with no range check here.
		m_currentLevelDescription2 = m_gameDesc.levels[levelIndex];

        // A queued reset of a remix clears only the remix layout and the game time. A normal reset
        // copies the initial layout into the current one, zeroes the time, restores the hint count
        // and restarts miniWins.
        if (m_queueLoadLevelReset)
        {
            if (m_queueLoadLevelRemix)
            {
                m_currentLevelDescription2.CURRENT_REMIX_LAYOUT = String.Empty;
                m_currentLevelDescription2.gameTime = 0f;
            }
            else
            {
                m_currentLevelDescription2.CURRENT_BOARD_LAYOUT = m_currentLevelDescription2.INITIAL_BOARD_LAYOUT;
                m_currentLevelDescription2.gameTime = 0f;
                m_currentLevelDescription2.hintsRemaining = hintsAvailable;
                if (m_currentLevelDescription2.miniWins.resource != null)
                    m_currentLevelDescription2.miniWins.resource.Restart();
            }
        }

		// Even without a reset, a null or empty current layout is set up the same way as a fresh
		// start. A remix reset leaves this layout alone, so this check does not react to that
		// reset.
		if (m_currentLevelDescription2.CURRENT_BOARD_LAYOUT == null ||
			m_currentLevelDescription2.CURRENT_BOARD_LAYOUT == String.Empty)
		{
			m_currentLevelDescription2.CURRENT_BOARD_LAYOUT = m_currentLevelDescription2.INITIAL_BOARD_LAYOUT;
			m_currentLevelDescription2.gameTime = 0f;
			m_currentLevelDescription2.hintsRemaining = hintsAvailable;

			if (m_currentLevelDescription2.miniWins.resource != null)
				m_currentLevelDescription2.miniWins.resource.Restart();
		}

		// The description is activated before the level object is built from it.
		m_currentLevelDescription2.Activate();

		TheTime.instance.CompleteSlowOperation();

		if (m_queueLoadLevelRemix)
			m_level = new RemixLevel(m_currentLevelDescription2);
		else
		{
			// get_high_score_table creates a missing table, so a gameplay level always receives a
			// non-null table.
			var high_scores = get_high_score_table(m_currentLevelDescription2.name);
			m_level = new GameplayLevel(m_currentLevelDescription2, high_scores);
		}

		TheTime.instance.StartLevel();

		// The remix flag is not cleared here, because every LoadLevel or LoadRemix call sets it
		// again.
		m_queueLoadLevel = -1;
		m_queueLoadLevelReset = false;
	}

	public void DeactivateLevel()
	{
		// The null check and the clearing below make a repeated call do nothing.
		if(m_currentLevelDescription2 != null)
		{
			m_currentLevelDescription2.Deactivate();
			m_currentLevelDescription2 = null;
		}

	}
	
	public void Term()
	{
		// A level that has already exited, and saved, is kept until the next load: leave it be.
		if (m_level != null && !m_level.stopped)
		{
			m_level.ForceExit(true);
			m_level = null;
		}

		if(m_currentLevelDescription2 != null)
		{
			m_currentLevelDescription2.Deactivate();
			m_currentLevelDescription2 = null;
		}

		// The GUI is terminated before sound effects, music, skin and preloaded resources are
		// released.
		GUIManager.instance.Term();

		Debug.Log("Terminate: TheGame");

		if (m_gameDesc.soundEffects != null)
		{
			m_gameDesc.soundEffects.Deactivate();
		}

        FrontEndMusic.instance.Term();
		defaultSkin.Deactivate();
		if (m_gameDesc.preloadResources != null)
			m_gameDesc.preloadResources.Teardown();

		// The playback thread is stopped after FrontEndMusic.Term has run.
		DirectComposition.TermPlaybackThread();

		// Online opens on the sixth update; a quit before it leaves nothing to end.
		if (TheOnline.isOpen == true)
			TheOnline.instance.Term();
	}

	void OnApplicationQuit()
	{
		// This is important, since the application can also quit after returning from
		// this function (if the "close application" menu option was not chosen).
		s_instance = null;
	}
	
	void OnGUI()
	{
		ScreenLog.instance.OnGUI();
	}

	public void Start()
	{
		if(m_gameDesc.initialLevelsUnlocked != 0)
		{
			// This sets the lowest initialLevelsUnlocked bits. For example, a value of 3 gives
			// (1<<3)-1 = 7, which unlocks levels 0 to 2, and the OR keeps any bits already set.
			levelsUnlocked = levelsUnlocked | ((1u << m_gameDesc.initialLevelsUnlocked) - 1);
		}
	}

    private bool m_reachedMainMenu ;
	
	public void OnUpdate()
	{
		// The post-increment compares the old value, so this branch is taken on exactly one update
		// while m_ticks keeps counting.
		if(m_ticks++ == 5)
		{
			Online.TheOnline.Open("http://scores.example/bs/");
		}

		if(m_reachedMainMenu == true)
		{
			ErrorWindow.Update();
		}

		TheTime.instance.OnUpdate();
		
		GUIManager.instance.Update();

		// A queued load waits until no GUI screens are active. Because it runs before the level
		// checks below, the new level starts in the same frame.
		if (!GUIManager.instance.screensActive && m_queueLoadLevel >= 0)
		{
			DoLoadLevel(m_queueLoadLevel);
		}
		
		TheControls.instance.OnUpdate();
		
		// The started and stopped guards mean Start runs once for each level, and never on a level
		// that has already stopped.
		if (m_level != null && !m_level.started && !m_level.stopped)
		{
			Debug.Log("Begin Start Level");
			m_level.Start();
			Debug.Log("End Start Level");
		}
		
		m_audioManager.OnUpdate();
		
		if (m_level != null)
			m_level.OnUpdate();
		
		// Audio health is checked after both the audio manager and the level have updated for this
		// frame.
		check_audio_sanity();
		
		GUIManager.instance.Flush();
		
		if(TheOnline.isOpen == true)
		{
			TheOnline.instance.tick();
		}
	}

	public void Save()
	{
		SaveData save = new SaveData();
		save.Save(SaveData.saveFileName);
	}

	public bool LevelLocked(int levelNo)
	{
		// Each level maps to one bit. For example, level 2 tests mask 4, and a clear bit means the
		// level is locked.
		return ((((long)levelsUnlocked) & (1 << (levelNo)))) == 0;
	}

	public string LevelName(int levelNo)
	{
		return m_gameDesc.levels[levelNo].name;
	}

	public void UnlockNextLevel()
	{
		Debug.Log("Begin Unlock Next Level " + m_currentLevel);
		if (m_currentLevel >= 0)
		{
			int nextLevel = m_currentLevel + 1;
			// The test uses <=, so finishing the last level also sets the bit one past the last
			// index, while currentLevel only advances when another level exists. For example, with
			// 10 levels, finishing level 9 sets bit 10 and currentLevel stays at 9.
			if (nextLevel <= m_gameDesc.levels.Count)
			{
				levelsUnlocked |= ((uint)1) << (nextLevel);
			}
			if (nextLevel < m_gameDesc.levels.Count)
			{
				m_currentLevel = nextLevel;
			}

			Debug.Log("End Unlock Next Level " + m_currentLevel);
		}
		return;
	}

	public void UnlockAllLevels(bool unlockFinal)
	{
		// With 10 levels and unlockFinal set, this gives (1<<11)-1, which sets bits 0 to 10, the
		// same extra bit that UnlockNextLevel sets. Every level is also marked won, so
		// maxCompletedLevel becomes numLevels.
		levelsUnlocked = levelsUnlocked | (uint)((1 << (numLevels + (unlockFinal?1:0))) - 1);

		foreach(Resource r in (m_gameDesc.levels.resourceList))
		{
			LevelDescription2 levelDesc = r as LevelDescription2;
			if(levelDesc != null)
			{
				levelDesc.isWon = true;
			}
		}
        
	}

	public void Render()
	{
		// Drawing is clipped horizontally to the device offset and clamp width, over the full real
		// height.
		GraphicsSystem.context.SetScissor((int)Screen.offsetDevice.X, 0, Screen.clampWidth, Screen.realHeight);

		// The GUI renders before the level.
		GUIManager.instance.Render();
		if (m_level != null)
			m_level.Render();
	}

	public void OnCameraStart()
	{
	}

	public LevelDescription2 GetLevelDescription(int levelIndex)
	{
		return m_gameDesc.levels[levelIndex];
	}

	public LevelDescription2 GetLevelDescription(string levelName)
	{
		// This is a linear search that returns the first level whose name matches, or null when
		// none does.
		for (int i = 0; i < m_gameDesc.levels.Count; ++i)
		{
			LevelDescription2 levelDesc = GetLevelDescription(i);
			if (levelDesc.name == levelName)
				return levelDesc;
		}

		return null;
	}

	void load_next_level()
	{
		int level = currentLevel + 1;
		// After the last level, the next level wraps back to 0.
		if (level >= numLevels)
			level = 0;
		LoadLevel(level);
	}

	HighScoreTable get_high_score_table(string levelName)
	{
		// A missing table is created under the level name and added to the description, so later
		// lookups by that name find it.
		var scores = m_gameDesc.highScoreTables.resourceList.Find(levelName) as HighScoreTable;
		if (scores == null)
		{
			scores = new HighScoreTable();
			scores.name = levelName;
			m_gameDesc.highScoreTables.resourceList.Add(scores);
		}
		return scores;
	}

	public HighScoreTable GetHighScores(int levelNo)
	{
		// An index past the end of the level list returns null instead of throwing.
		if (levelNo < m_gameDesc.levels.Count)
		{
			string levelName = m_gameDesc.levels[levelNo].name;
			return GetHighScores(levelName);
		}

		return null;
	}

	public HighScoreTable GetHighScores(string levelName)
	{
		return m_gameDesc.highScoreTables.resourceList.Find(levelName) as HighScoreTable;
	}

	public void RemoveHighScoreTable(string levelName)
	{
		var scores = m_gameDesc.highScoreTables.resourceList.Find(levelName) as HighScoreTable;
		m_gameDesc.highScoreTables.resourceList.Remove(scores);
	}

	public void AddHighScoreTable(HighScoreTable table)
	{
		m_gameDesc.highScoreTables.resourceList.Add(table);
	}

	void check_audio_sanity()
	{
		// The audioAlive flag limits this dialog to one showing. If the "AreYouSureQuit" screen is
		// missing, the check runs again on the next update.
		if (!TheTime.instance.isAudioSane && audioAlive)
		{
			var screen = GUIManager.instance["AreYouSureQuit"];
			if (screen != null)
			{
				var title = screen.FindComponent<GUILabel>("title");
				title.labelText = (LocalisedString)"FATAL ERROR";
				var text = screen.FindComponent<GUILabel>("text");
				text.labelText = (LocalisedString)"Lost Contact with audio";

				// Both buttons are disabled, so the dialog offers no way to be dismissed.
				screen.FindComponent<GUIButton>("yes").active = false;
				screen.FindComponent<GUIButton>("no").active = false;

				GUIManager.instance.PushScreen("AreYouSureQuit");

				audioAlive = false;
			}
		}
	}


	/// <summary>
	/// This loops forever. Each pass loads a random level, shuffles its board 300 times and steps
	/// the board's hint_tester until the board is solved, then exits the level and terminates the
	/// GUI.
	/// </summary>
	void hint_tester()
	{
		Debug.Log("Welcome to the hint tester");

		while (true)
		{
			int target_level = m_random.Next(m_gameDesc.levels.Count);

			DoLoadLevel(target_level);
			if (m_level != null)
			{
				m_level.Start();

				var board = m_level.board as GameplayBoard;
				if (board != null)
				{
					board.Shuffle(300);

					while (!board.IsSolved())
					{       //  till we find a solution
						GUIManager.instance.Update();
						level.OnUpdate();
						board.hint_tester();
					}
				}
				m_level.ForceExit(false);
			}

			GUIManager.instance.Term();
		}
	}

	/// <summary>
	/// This loops forever, switching between levels 0 and 1 through test = 1 - test. Each pass
	/// resets the level's saved progress, activates and deactivates it, and collects garbage twice,
	/// logging memory at each step.
	/// </summary>
	void hammer_time()
	{
		int pass = 0;
		int test = 0;

		while(true)
		{
			var levelDesc = m_gameDesc.levels[test];
			levelDesc.CURRENT_BOARD_LAYOUT = levelDesc.INITIAL_BOARD_LAYOUT;
			levelDesc.gameTime = 0;
			levelDesc.hintsRemaining = hintsAvailable;

			if (levelDesc.miniWins.resource != null)
				levelDesc.miniWins.resource.Restart();

			if (levelDesc.CURRENT_BOARD_LAYOUT == null ||
				levelDesc.CURRENT_BOARD_LAYOUT == String.Empty)
			{
				levelDesc.CURRENT_BOARD_LAYOUT = levelDesc.INITIAL_BOARD_LAYOUT;
				levelDesc.gameTime = 0;
				levelDesc.hintsRemaining = hintsAvailable;

				if (levelDesc.miniWins.resource != null)
					levelDesc.miniWins.resource.Restart();
			}

			Debug.Log(string.Format("About to ACTIVATE level ({2}) {0} - Memory {1}", test, GC.GetTotalMemory(false), pass));
			levelDesc.Activate();
			Debug.Log(string.Format("Finished ACTIVATE ({2}) {0} - Memory {1}", test, GC.GetTotalMemory(false), pass));

			Debug.Log(string.Format("About to DEACTIVATE ({2}) {0} - Memory {1}", test, GC.GetTotalMemory(false), pass));
			levelDesc.Deactivate();
			Debug.Log(string.Format("Finished DEACTIVATE ({2}) {0} - Memory {1}", test, GC.GetTotalMemory(false), pass));

			GC.Collect();
			GC.WaitForPendingFinalizers();
			Debug.Log(string.Format("Just collected garbage ({1}): total memory = {0}", GC.GetTotalMemory(false), pass));
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Debug.Log(string.Format("Just collected garbage ({1}): total memory = {0}", GC.GetTotalMemory(false), pass));
			test = 1 - test;

			pass += 1;
		}
	}

	// subsystems instances
	private Level m_level;
	private TheAudioManager m_audioManager;
	private static ResourceLoader ms_resourceLoader;

	GameDescription m_gameDesc;

	// singleton
	static TheGame s_instance;
	int m_resourceCount;
}
