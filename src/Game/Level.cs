/*
 * Runs one playable level as a state machine that a subclass finishes by supplying its game screen
 * and overriding the per-state hooks. The constructor needs an empty GUI stack. It loads the game
 * screen, builds the board and its Music, registers button and string handlers, and queues
 * WAIT_START. OnUpdate is then called every frame: it starts any queued state, runs the current
 * state's update hook, and ticks the music. Setting `state` runs the old state's exit hook and
 * then the new state's enter hook. The usual path is WAIT_START countdown → FIRST_GAMEPLAY →
 * GAMEPLAY → ADD_FINAL. Quitting goes through Exit to FINAL_EXIT, which calls Stop and frees
 * resources once no screens remain.
 */
using System;
using System.Collections.Generic;

using UnityShim;


//------------------------------------------------------------------------
//------------------------------------------------------------------------
public abstract class Level
{	
	#region Consts
	/// <summary>
	/// Name of the screen pushed to confirm a restart. Each confirm screen name here falls back to
	/// SCREEN_SURE when the GUI manager has no screen by that name.
	/// </summary>
	protected const string SCREEN_SURE_RESTART		= "AreYouSureRestart";
	protected const string SCREEN_SURE_QUIT			= "AreYouSureQuit";
	protected const string SCREEN_CONTINUE_SAVE		= "ContinueFromSave";
	protected const string SCREEN_SURE				= "AreYouSure";
	protected const string SCREEN_COMPOSE_YOURSELF	= "ComposeYourself";
	
	/// <summary>
	/// Length of the pre-play countdown in seconds, measured with timeInState; get_count_down turns
	/// it into the 3, 2, 1 text.
	/// </summary>
	protected const float COMPOSE_YOURSELF_TIME = 3.0f;
	protected const float FINAL_PIECE_TIME = 1.0f;
	#endregion Consts
	
	#region Types
	/// <summary>
	/// The level's phases. Each phase other than NA and CONSTRUCTOR has matching OnEnter, OnExit
	/// and OnUpdate hooks, dispatched by the `state` setter and OnUpdate.
	/// </summary>
	public enum State
	{
		/// <summary>
		/// Value 0, so it is the default for m_queueState, where it means "nothing queued".
		/// OnUpdate also briefly puts m_state here so the first real transition runs no exit hook.
		/// </summary>
		NA,
	    /// <summary>
	    /// Marks an object whose first OnUpdate has not run yet; while m_state holds this,
	    /// assignments to `state` are only queued.
	    /// </summary>
	    CONSTRUCTOR,
	    WAIT_START,
	    CONTINUE,
		FIRST_GAMEPLAY,
	    GAMEPLAY,
	    HINTS_UP,
	    SELECT_HINT,
	    DIALOG_UP,
	    ADD_FINAL,
	    REVEAL_BLOCKED,
	    REVEAL_SKIPPABLE,
	    SUMMARY,
	    HISCORE,
	    EXIT_WITH_SAVE,
	    EXIT_RESET,
	    WAIT_INTERNET,
	    INTERNET_RESULT,
	    FINAL_EXIT,
	};

	/// <summary>
	/// One award indicator: a GUI button lit while gameplayTime is still under `time`, plus the
	/// sound played when that target is passed during play and a second sound that is only stored.
	/// </summary>
	protected class AwardLight
	{
		public GUIButton button;
		/// <summary>
		/// Target time in the same units as gameplayTime. It is -1 for the personal-best light when
		/// no best exists, so that light sorts first and can never be lit.
		/// </summary>
		public float     time;
		public SoundEffect inGameSfx;
		public SoundEffect endGameSfx;
		public AwardLight(GUIButton button, float time, SoundEffect inGameSfx, SoundEffect endGameSfx)
		{
			this.button = button;
			this.time   = time;
			this.inGameSfx = inGameSfx;
			this.endGameSfx = endGameSfx;
		}
	}
	
	/// <summary>
	/// Orders award lights by ascending target time, so the earliest target comes first after
	/// m_awardLights.Sort.
	/// </summary>
	private class AwardLightSorter : System.Collections.Generic.IComparer<AwardLight>
	{
		/// <summary>
		/// Standard comparer contract: negative, zero or positive. Equal times compare as 0, so
		/// their relative order after List.Sort is not defined.
		/// </summary>
		public int Compare(AwardLight a, AwardLight b)
		{
			if(a.time < b.time)
			{	return -1;	}
			else if(a.time > b.time)
			{	return 1;	}
			
			return 0;
		}
	}
	#endregion Types
	
	#region Member Data
	/// <summary>
	/// Starts as CONSTRUCTOR so the constructor's state assignment is deferred to the first
	/// OnUpdate.
	/// </summary>
	State m_state = State.CONSTRUCTOR;
	/// <summary>
	/// State waiting to be entered on the next OnUpdate. It defaults to NA, which means none.
	/// </summary>
	State m_queueState;
	/// <summary>
	/// world_time at the last real state change; timeInState is measured from it.
	/// </summary>
	float m_stateEnterTime;
	Board m_board;
	Music m_music;
	LevelDescription2 m_description;
	GameSkinDescription m_skinDescription;
	bool m_started;
	bool m_stopped;
	GUIScreen   m_levelScreen;
	Texture2D   m_origLevelImage;
	GUIButton[] m_muteButtons;
	GUIButton   m_playButton;
	protected GUIButton   m_hintButton;
	public TextAnchor m_anchor = TextAnchor.MiddleRight;
	/// <summary>
	/// Fixed order of the mute buttons: four top rows, then three bottom rows. An index in this
	/// array is both the index in m_muteButtons and the bit in muteState, so reordering it remaps
	/// rows.
	/// </summary>
	GUIButtonLogic[] m_muteButtonLogics = 
	{
		GUIButtonLogic.MUTE_TOP_0,
		GUIButtonLogic.MUTE_TOP_1,
		GUIButtonLogic.MUTE_TOP_2,
		GUIButtonLogic.MUTE_TOP_3,
		GUIButtonLogic.MUTE_BOTTOM_0,
		GUIButtonLogic.MUTE_BOTTOM_1,
		GUIButtonLogic.MUTE_BOTTOM_2,
	};
	/// <summary>
	/// Filled and sorted by hook_gui_callbacks. update_gold_lights and award_time index its last
	/// element, so they need at least one light.
	/// </summary>
	List<AwardLight> m_awardLights;
	static AwardLightSorter ms_awardLightSorter = new AwardLightSorter();
	/// <summary>
	/// While true, the menu, loop, play and mute button handlers return at once; the dialog flows
	/// are not gated by it.
	/// </summary>
	bool m_controlsLocked;
	bool m_completed;
	/// <summary>
	/// Frozen value of gameplayTime, captured when completed becomes true.
	/// </summary>
	float m_completedTime;
	/// <summary>
	/// Seconds added on top of game_time in gameplayTime; Restart and FIRST_GAMEPLAY reset it to
	/// zero.
	/// </summary>
	protected float m_penaltyTime;
    bool m_backingTrackCheatMuted = false;
	/// <summary>
	/// Set once every award target has been passed, so passing the last one plays its sound only
	/// once; Restart clears it.
	/// </summary>
	bool m_awardsFinished = false;
	#endregion Member Data
	
	#region Properties
	protected abstract GUIScreen gameScreen { get; }
	
	public abstract bool isRemix { get; }
	
	/// <summary>
	/// Uses world_time rather than game_time, so the countdown keeps advancing while game time is
	/// paused in WAIT_START.
	/// </summary>
	protected float timeInState
	{
		get
		{
			return TheTime.instance.world_time - m_stateEnterTime;
		}
	}

	/// <summary>
	/// Assigning here does the whole transition synchronously. An enter hook that assigns again,
	/// such as OnEnterFirstGameplay moving on to GAMEPLAY, runs nested inside the outer call.
	/// </summary>
	protected State state
	{
		get
		{
			return m_state;
		}
		set
		{
			// If we're called in the constructor. Queue this new state.
			if (m_state == State.CONSTRUCTOR)
			{
				// The first OnUpdate applies this queued value, because running hooks now would
				// reach board, music and screens that the constructor has not built yet.
				m_queueState = value;
				return;
			}
			
			// Can't assign same state
			if (m_state != value)
			{
				#region ExitState
				// The exit hook runs while m_state still holds the old state; m_state only changes
				// after it returns.
				switch (m_state)
				{
		        case State.WAIT_START:	    		OnExitWaitStart();	    			break;
		        case State.CONTINUE:			    OnExitContinuePrevious();			break;
				case State.FIRST_GAMEPLAY:		    OnExitFirstGameplay();	   			break;
		        case State.GAMEPLAY:	    		OnExitGameplay();			  	 		break;
		        case State.HINTS_UP:	    		OnExitHintsUp();		 			break;
		        case State.SELECT_HINT:	    		OnExitSelectHint();	  				break;
				case State.DIALOG_UP:       		OnExitDialogUp();	    			break;
		        case State.ADD_FINAL:	    		OnExitAddFinal();	    			break;
		        case State.REVEAL_BLOCKED:	    	OnExitRevealBlocked();	    		break;
		        case State.REVEAL_SKIPPABLE:	    OnExitRevealSkippable();	   		break;
		        case State.SUMMARY:	    			OnExitSummary();		  			break;
		        case State.HISCORE:	    			OnExitHiscore();		  			break;
		        case State.EXIT_WITH_SAVE:	    	OnExitExitWithSave();	    		break;
		        case State.EXIT_RESET:	    		OnExitExitReset();	    			break;
		        case State.WAIT_INTERNET:	    	OnExitWaitInternet();	   			break;
		        case State.INTERNET_RESULT:	    	OnExitInternetResult();	   			break;
		        case State.FINAL_EXIT:	    		OnExitFinalExit();	    			break;
		        }
				#endregion ExitState
				
				Debug.Log(string.Format("Changing state from {0} to {1}", m_state.ToString(), value.ToString()));
				
				// Reset state enter time
				m_stateEnterTime = TheTime.instance.world_time;
				// Enter time is reset before the enter hook runs, so a hook reading timeInState
				// sees zero.
				m_state = value;
				
				#region EnterState
				switch (m_state)
				{
				case State.WAIT_START:	   			OnEnterWaitStart();	    		break;
				case State.CONTINUE:	    		OnEnterContinuePrevious();			break;
				case State.FIRST_GAMEPLAY:		    OnEnterFirstGameplay();	   			break;
				case State.GAMEPLAY:	    		OnEnterGameplay();			  		break;
				case State.HINTS_UP:	    		OnEnterHintsUp();		 			break;
				case State.SELECT_HINT:	    		OnEnterSelectHint();	  			break;
				case State.DIALOG_UP:       		OnEnterDialogUp();	    			break;
				case State.ADD_FINAL:	    		OnEnterAddFinal();	    			break;
				case State.REVEAL_BLOCKED:	    	OnEnterRevealBlocked();	    		break;
				case State.REVEAL_SKIPPABLE:	    OnEnterRevealSkippable();	   		break;
				case State.SUMMARY:	    			OnEnterSummary();		  			break;
				case State.HISCORE:	    			OnEnterHiscore();		  			break;
				case State.EXIT_WITH_SAVE:	    	OnEnterExitWithSave();	    		break;
				case State.EXIT_RESET:	    		OnEnterExitReset();	    			break;
				case State.WAIT_INTERNET:	    	OnEnterWaitInternet();	   			break;
				case State.INTERNET_RESULT:	    	OnEnterInternetResult();	   		break;
				case State.FINAL_EXIT:	    		OnEnterFinalExit();	    			break;
		       	}
				#endregion EnterState
			}
		}
	}
	
	public Board board
	{
		get
		{
			return m_board;
		}
	}
	
	public Music music
	{
		get
		{
			return m_music;
		}
	}
	
	public LevelDescription2 levelDescription
	{
		get
		{
			return m_description;
		}
	}
	
	public GameSkinDescription skinDescription
	{
		get
		{
			return m_skinDescription;
		}
	}
	
	public bool started
	{
		get
		{
			return m_started;
		}
	}
	
	public bool stopped
	{
		get
		{
			return m_stopped;
		}
	}
	
	public GUIScreen levelScreen
	{
		get
		{
			return m_levelScreen;
		}
	}
	
	/// <summary>
	/// Returns the first lit light in sorted order, or null when none is lit. update_gold_lights
	/// keeps at most one lit.
	/// </summary>
	protected AwardLight activeAwardLight
	{
		get
		{
			AwardLight result = null;
			
			foreach(AwardLight light in m_awardLights)
			{
				if(light.button.active)
				{	result = light;	break;	}
			}
			
			return result;
		}
	}
	
	protected bool completed
	{
		get
		{
			return m_completed;
		}
		// Completing freezes the clock. A second `true` keeps the first frozen time, because
		// gameplayTime already returns m_completedTime by then. Setting false resumes the live
		// clock.
		set
		{
			// Read before m_completed changes, so it still holds the running value. For example,
			// game_time 42.5 plus penalty 5 freezes at 47.5.
			float currentTime = gameplayTime;
			Debug.Log("Set Completed: " + value);
			
			m_completed = value;
			
			if(m_completed)
			{
				m_completedTime = currentTime;
			}
		}
	}
	
	/// <summary>
	/// How long has gameplay been running... when CompletedRun is set this value is the total time.
	/// </summary>
	/// <value>
	/// The gameplay time.
	/// </value>
	public float gameplayTime
	{
		get
		{
			// While not completed, penalty seconds stretch the running clock: game_time 30 with
			// m_penaltyTime 10 reads as 40.
			if(!completed)
			{	return TheTime.instance.game_time + m_penaltyTime;	}
			else
			{	return m_completedTime;	}
		}
	}
	
	/// <summary>
	/// Bit i is set when mute button i is active. For example, if buttons 0 and 2 are lit the value
	/// is 0b101 = 5. Missing buttons leave their bit clear.
	/// </summary>
	protected uint muteState
	{
		get
		{
			uint result = 0;
			
			for(int i = 0; i < m_muteButtons.Length; ++i)
			{
				GUIButton button = m_muteButtons[i];
				
				if(button != null && button.active)
				{	result |= (1u << i);	}
			}
			
			return result;
		}
		set
		{
			// Drives each present button's lit state from its bit; bits for missing buttons are
			// skipped here but still reach the board.
			for(int i = 0; i < m_muteButtons.Length; ++i)
			{
				GUIButton button = m_muteButtons[i];
				
				if(button != null)
				{
					if((value & (1 << i)) != 0)
					{	button.active = true;	}
					else
					{	button.active = false;	}
				}				
			}
			
			// The board receives the full mask, so m_board must exist before this setter is used.
			m_board.muteState = value;
		}
	}
	#endregion Properties
	
	//---------------------------------------------------
	public Level(LevelDescription2 description)
	{	
		// Abstract gameScreen and isRemix are read below. They run before any subclass constructor
		// body, so their overrides may only use state that is ready by then.
		m_description = description;
		m_skinDescription = (GameSkinDescription)description.gameskin;
		
		m_music = null;
		m_awardLights = new List<AwardLight>();
		
		completed = false;
		
		// Only queued, because m_state is still CONSTRUCTOR; WAIT_START is entered on the first
		// OnUpdate.
		state = State.WAIT_START;
		
		// A level may only be built on an empty GUI stack; otherwise an exception names the top
		// screen and construction stops.
		if(GUIManager.instance.screensActive == false)
		{
			// Load the Level GUI
			GUIManager.instance.GotoScreen(gameScreen.name);
			
			m_levelScreen = GUIManager.instance[gameScreen.name];
		}
		else
		{
			throw new InvalidOperationException("GUIManager has a screen loaded: " + GUIManager.instance.topMost.name + " Can't smoothly load level");
		}
		
		if(m_levelScreen != null)
		{
			m_levelScreen.keyboardNavigation = false;
			m_levelScreen.frozen = false;
			// Swaps in the level's background image and keeps the original, which Stop restores
			// with flip_background_image(false).
			flip_background_image(true);
		}
		
		// Create the board inside the correct GUIBoard
		m_board = null;
		// Board and music exist only when the loaded screen contains a GUIBoard; without one,
		// m_board and m_music stay null.
		GUIBoard gui_board = GUIManager.instance.FindComponent<GUIBoard>();
		if(gui_board != null)
		{
			// Music gets the level's MIDI, sound font, start bar and the board's cell counts, so
			// its layout matches the grid.
			m_music = new Music(m_description.midiFile.resource.midi, m_description.soundFont.resource.soundFont, m_description.m_StartBar, gui_board.description.cellCount.x, gui_board.description.cellCount.y, isRemix);
			
			Debug.Log("About to create board");
			gui_board.CreateBoard();
			m_board = gui_board.board;
			
			// The mute events are hooked before Restart, so any they fire during the reset already
			// reach the mute buttons.
			m_board.MuteKeyEvent += new EventHandler<Board.MuteKeyEventArgs>(OnMuteKey);
			m_board.MuteSelectionEvent += new EventHandler<Board.MuteKeyEventArgs>(OnMuteSelection);
			m_board.Restart();
			
			
			// Only a MusicBoard is told about the music; other Board kinds work without it.
			MusicBoard mb = m_board as MusicBoard;
			if(mb != null)
			{
				mb.music = m_music;
			}

			m_board.frozen = false;
		}
		
		// Must come before muteState = 0, because the mute button array is created inside
		// hook_gui_callbacks.
		hook_gui_callbacks();
		hook_strings();
		
		// Starts with every row unmuted, on both the buttons and the board.
		muteState = 0;
		
		description.tileSet.resource.SetActive();
	}
	
	//---------------------------------------------------
	public void Start()
	{
		// Calling it again does nothing; the board is started only once.
		if (m_started == false)
		{
			m_board.Start();
			
			m_started = true;
		}
	}
	
	//---------------------------------------------------
	public virtual void Stop()
	{
		// Runs only after Start and undoes it: handlers and strings are removed, music is stopped,
		// unloaded and dropped, and the background is restored. m_music is null afterwards.
		if(m_started)
		{
			m_started = false;
			
			unhook_strings();
			unhook_gui_callbacks();
			
			if(m_music.Playing)
			{	m_music.Stop();	}
						
			Debug.Log("!!!!!!  JUST ABOUT TO UNLOAD SAMPLES  !!!!!!");
			// Samples are unloaded before Term, and m_music is set to null so OnUpdate stops
			// ticking it.
			m_music.DeActivateSamples();
			m_music.Term();
			m_music = null;
			
			flip_background_image(false);
			
			m_stopped = true;
		}
		else
		{
			Debug.Log("!!!!!!  LEVEL WAS NOT STARTED  !!!!!!");
		}
	}
	
	//---------------------------------------------------
	public void ForceExit(bool save)
	{
		// In this base class both targets call Exit and pass on to FINAL_EXIT; subclasses may
		// treat them differently.
		if(save)
		{	state = State.EXIT_WITH_SAVE;	}
        else
        {	state = State.EXIT_RESET;	}
	}
	
	//---------------------------------------------------
	public virtual void OnUpdate()
	{
		// Kick off next state if we should.
		if (m_queueState != State.NA)
		{
			// A state queued in the constructor is entered here. m_state is set to NA first, so
			// the `state` setter neither re-queues it nor runs an exit hook.
			State nextState = m_queueState;
			m_state = State.NA;
			m_queueState = State.NA;
            state = nextState;
		}
		
		// The switch reads the state as it is after the queue is handled, so a state queued this
		// frame also gets its first update this frame.
		switch (state)
		{
        case State.WAIT_START:	    	OnUpdateWaitStart();	    	break;
        case State.CONTINUE:			    OnUpdateContinuePrevious();			break;
		case State.FIRST_GAMEPLAY:		    OnUpdateFirstGameplay();		break;
        case State.GAMEPLAY:	    	OnUpdateGameplay();				break;
        case State.HINTS_UP:	    	OnUpdateHintsUp();				break;
        case State.SELECT_HINT:	    	OnUpdateSelectHint();			break;
		case State.DIALOG_UP:       OnUpdateDialogUp();	    		break;
        case State.ADD_FINAL:	    	OnUpdateAddFinal();				break;
        case State.REVEAL_BLOCKED:	    OnUpdateRevealBlocked();		break;
        case State.REVEAL_SKIPPABLE:	OnUpdateRevealSkippable();		break;
        case State.SUMMARY:	    		OnUpdateSummary();				break;
        case State.HISCORE:	    		OnUpdateHiscore();				break;
        case State.EXIT_WITH_SAVE:	    OnUpdateExitWithSave();			break;
        case State.EXIT_RESET:	    	OnUpdateExitReset();			break;
        case State.WAIT_INTERNET:	    OnUpdateWaitInternet();			break;
        case State.INTERNET_RESULT:	    OnUpdateInternetResult();		break;
        case State.FINAL_EXIT:	    	OnUpdateFinalExit();			break;
		}
		
		// Update the music
		if(m_music != null)
		{	m_music.OnUpdate();	}
		
		// Update button toggled state
		if(m_playButton != null)
		{
			// The play button's lit state is forced to match playback every frame, so it shows
			// music that stops by itself or starts from elsewhere.
			if(m_music != null && m_music.Playing)
			{	m_playButton.active = true;	}
			else
			{	m_playButton.active = false;	}
		}
        
        if (TheGame.instance.cheatsEnabled)
        {
            // Works only with cheats enabled and on the frame Return goes down while the key state
            // equals that combined value.
            if (Input.GetKeyDown(KeyCode.Return) && Input.allKeys == (KeyCode.Return | KeyCode.Select | KeyCode.Start))
            {
                m_backingTrackCheatMuted = !m_backingTrackCheatMuted;
                
                Debug.Log("Cheating to toggle backing track(s) muted=" + m_backingTrackCheatMuted);
                
                if(m_music != null)
                {
                    // Background tracks come after all gameplay tracks in the composition. For
                    // example, with 4 gameplay parts and 2 background parts the toggle mutes
                    // tracks 4 and 5.
                    int gameTrackCount = m_music.GameplayParts.Length;
                    int backTrackCount = m_music.BackgroundParts.Length;
                    
                    for(int i = 0; i < backTrackCount; ++i)
                    {
                        m_music.CurrentComposition.MuteTrack(gameTrackCount + i, m_backingTrackCheatMuted);
                    }
                }
            }
        }
	}
	
	//---------------------------------------------------
	protected virtual void OnLevelJustWon()
	{
	
	}
	
	//---------------------------------------------------
	public void Pause(bool pause)
	{
		// Pauses both the shared game clock and the music, so gameplayTime and playback stop
		// together.
		TheTime.instance.paused = pause;
		m_music.Pause(pause);
	}
	
	//---------------------------------------------------
	public virtual void Restart()
	{
		// Penalties and the game clock restart together, so gameplayTime starts again from zero.
		m_penaltyTime = 0.0f;
		TheTime.instance.StartLevel();
        
		m_board.Restart();
		m_music.Stop();
		m_music.Play(m_music.Repeat ? -1 : 1);
		// Clearing this lets the award sounds play again on the next run.
		m_awardsFinished = false;
		
		// Every mute button goes dark and the board is told to unmute all rows.
		muteState = 0;
	}
	
	//---------------------------------------------------
	public void Render()
	{
	}
		
	//---------------------------------------------------
	void Exit()
	{
		// The front-end music is told to skip its next stop request, so the playing menu track is
		// not cut off by the level exit.
		if(FrontEndMusic.instance.playing)
		{	FrontEndMusic.instance.ignoreNextStop = true;	}
		
		// Progress is saved before the GUI is cleared and the level is torn down.
		TheGame.instance.Save();
		
		// The game screen's transition is moved to the top screen and every screen is cleared;
		// OnUpdateFinalExit then waits for the screen count to reach zero.
		transition_to_gui_clear();
		// The state changes before the music stops, so the FINAL_EXIT enter hook sees the music
		// still playing.
		state = State.FINAL_EXIT;
		
		if(m_music != null)
		{	m_music.Stop();	}
	}
	
	#region GUI Callbacks
	//---------------------------------------------------
	void hook_gui_callbacks()
	{
		GUIButton.RegisterHandler(GUIButtonLogic.PAUSE, do_menu_button);
		GUIButton.RegisterHandler(GUIButtonLogic.LOOP, do_loop_button);
		GUIButton.RegisterHandler(GUIButtonLogic.PLAY, do_play_button);
		GUIButton.RegisterHandler(GUIButtonLogic.LEVEL_RESTART, do_level_restart);
		GUIButton.RegisterHandler(GUIButtonLogic.LEVEL_QUIT, do_level_quit);
		
		foreach(GUIButtonLogic logic in m_muteButtonLogics)
		{	GUIButton.RegisterHandler(logic, do_mute_button);	}
		
		// One slot per mute logic, in the same order. Slots stay null when the screen has no
		// button for that logic.
		m_muteButtons = new GUIButton[m_muteButtonLogics.Length];		
		
		// Each button on the game screen is sorted by its logic. The `continue` statements skip
		// straight to the next component.
		foreach(Resource resource in gameScreen.components)
		{
			GUIButton button = resource as GUIButton;
			
			if(button != null)
			{
				switch(button.logic)
				{
				 			case GUIButtonLogic.PLAY:	m_playButton = button;	continue;
				 			case GUIButtonLogic.BRONZE_LIGHT:
								m_awardLights.Add(new AwardLight(button, m_description.bronzeTime, SoundEffect.BRONZE_TIME_ON, SoundEffect.BRONZE_LIGHT));
								continue;
				 			case GUIButtonLogic.SILVER_LIGHT:
                                m_awardLights.Add(new AwardLight(button, m_description.silverTime, SoundEffect.SILVER_TIME_ON, SoundEffect.SILVER_LIGHT));
                                continue;
				 			case GUIButtonLogic.GOLD_LIGHT:
                                m_awardLights.Add(new AwardLight(button, m_description.goldTime, SoundEffect.GOLD_TIME_ON, SoundEffect.GOLD_LIGHT));
                                continue;
							case GUIButtonLogic.GOLD_TIME_LIGHT:
								// With no personal best recorded, float.MaxValue is stored, so
								// this light gets time -1 and silent effects: it sorts first and
								// never lights.
								m_awardLights.Add(new AwardLight(button, m_description.personalBest != float.MaxValue ? m_description.personalBest : -1, m_description.personalBest != float.MaxValue ? SoundEffect.TIME_ON : SoundEffect.NONE, m_description.personalBest != float.MaxValue ? SoundEffect.GOLD_TIME_LIGHT : SoundEffect.NONE));
							continue;
							case GUIButtonLogic.HINT:	m_hintButton = button;	continue;
				 			default: 
								{
									// Check to see if this button is one of the top/bottom buttons...
									int buttonLogicIndex = Array.IndexOf<GUIButtonLogic>(m_muteButtonLogics, button.logic);
									// The position in m_muteButtonLogics becomes the slot and the
									// mute row: MUTE_BOTTOM_0 is at index 4 and so controls row 4.
									if(buttonLogicIndex >= 0)
									{	m_muteButtons[buttonLogicIndex] = button;	}
								}
								break;
				}
			}
		}
		
		// Sorting makes "first light whose time is still ahead" the nearest award target.
		m_awardLights.Sort(ms_awardLightSorter);
		
		// Start all award lights off
		foreach(AwardLight aLight in m_awardLights)
		{	aLight.button.active = false;	}
	}
	
	//---------------------------------------------------
	void unhook_gui_callbacks()
	{
		// Mirrors hook_gui_callbacks, and also drops any YES/NO handlers a confirm dialog left
		// behind.
		foreach(GUIButtonLogic logic in m_muteButtonLogics)
		{	GUIButton.RemoveHandler(logic);	}
		
		GUIButton.RemoveHandler(GUIButtonLogic.PAUSE);
		GUIButton.RemoveHandler(GUIButtonLogic.LOOP);
		GUIButton.RemoveHandler(GUIButtonLogic.PLAY);	
		GUIButton.RemoveHandler(GUIButtonLogic.LEVEL_RESTART);	
		GUIButton.RemoveHandler(GUIButtonLogic.LEVEL_QUIT);
		
		remove_yes_no();
	}
	
	//---------------------------------------------------
	protected void remove_yes_no()
	{
		// YES and NO are shared by every confirm dialog, so each flow removes them before
		// registering its own or closing.
		GUIButton.RemoveHandler(GUIButtonLogic.YES);
		GUIButton.RemoveHandler(GUIButtonLogic.NO);
	}

	//---------------------------------------------------
	void do_menu_button(GUIComponent component, string logicParam)
	{
		// Ignored while controls are locked, for example during the countdown or an open dialog.
		if(m_controlsLocked)
		{	return;	}
		
		// DIALOG_UP pauses the game and locks controls; OnUpdateDialogUp returns to GAMEPLAY once
		// no pausing screen is above the game screen.
		state = State.DIALOG_UP;
		GUIManager.instance.PushScreen("Pause Menu");
	}
	
	//---------------------------------------------------
	void do_hint_button(GUIComponent component, string logicParam)
	{
		if(m_controlsLocked)
		{	return;	}
	}
	
	//---------------------------------------------------
	void do_loop_button(GUIComponent component, string logicParam)
	{
		if(m_controlsLocked)
		{	return;	}
		
		GUIButton button = component as GUIButton;
		
		if(button != null)
		{
			// The button's active flag is used as the loop toggle and copied into Music.Repeat,
			// which later Play calls read.
			m_music.Repeat = button.active;
		}
	}
	
	//---------------------------------------------------
	void do_play_button(GUIComponent component, string logicParam)
	{
		if(m_controlsLocked)
		{	return;	}
		
		GUIButton button = component as GUIButton;
		
		if(button != null)
		{
			// Playback always stops first; it starts again from the beginning only if the button
			// is now lit.
			if(m_music.Playing)
			{	m_music.Stop();	}
			
			// Plays with -1 when Repeat is set and with 1 otherwise.
			if(button.active)
			{	m_music.Play(m_music.Repeat ? -1 : 1);	}
		}
	}
	
	//---------------------------------------------------
	void do_mute_button(GUIComponent component, string logicParam)
	{
		if(m_controlsLocked)
		{	return;	}
		
		GUIButton button = component as GUIButton;
		
		if(button != null)
		{
			// The index in m_muteButtons is the board row, following the m_muteButtonLogics order;
			// buttons not in the array are ignored.
			int muteRow = Array.IndexOf<GUIButton>(m_muteButtons, button);
			
			if(muteRow >= 0)
			{
				m_board.MuteRow(muteRow, button.active);
			}
		}
	}
	
	//---------------------------------------------------
	protected void do_compose_yourself()
	{
		GUIManager.instance.PushScreen(SCREEN_COMPOSE_YOURSELF);
	}
	
	//---------------------------------------------------
	protected void do_continue_from_save()
	{
		// Registers this dialog's YES/NO handlers, then shows the dedicated screen or the generic
		// confirm screen.
		GUIButton.RegisterHandler(GUIButtonLogic.YES, do_continue_save_yes);
		GUIButton.RegisterHandler(GUIButtonLogic.NO, do_continue_save_no);
		
		if(GUIManager.instance[SCREEN_CONTINUE_SAVE] != null)
		{	GUIManager.instance.PushScreen(SCREEN_CONTINUE_SAVE);	}
		else
		{	GUIManager.instance.PushScreen(SCREEN_SURE);	}
	}
	
	//---------------------------------------------------
	void do_continue_save_yes(GUIComponent component, string logicParam)
	{
		// YES resumes the saved run: the dialog is closed and game_time is restored from the
		// description before the countdown.
		remove_yes_no();
		
		GUIManager.instance.PopScreen();
		// Restored before WAIT_START is entered, so gameplayTime continues from the saved value.
		TheTime.instance.game_time = m_description.gameTime;
		
		state = State.WAIT_START;
	}
	
	//---------------------------------------------------
	void do_continue_save_no(GUIComponent component, string logicParam)
	{
		// NO to continuing asks for a restart; that confirm screen is pushed on top of the
		// continue dialog, which stays underneath.
		remove_yes_no();
				
		GUIButton.RegisterHandler(GUIButtonLogic.YES, do_continue_save_restart_yes);
		GUIButton.RegisterHandler(GUIButtonLogic.NO, do_continue_save_restart_no);
		if(GUIManager.instance[SCREEN_SURE_RESTART] != null)
		{	GUIManager.instance.PushScreen(SCREEN_SURE_RESTART);	}
		else
		{	GUIManager.instance.PushScreen(SCREEN_SURE);	}
	}
	
	//---------------------------------------------------
	void do_continue_save_restart_yes(GUIComponent component, string logicParam)
	{
		// Confirmed restart: the level is reset and both stacked dialogs are popped, restart
		// confirm first and then the continue prompt.
		remove_yes_no();
		
		Restart();
		GUIManager.instance.PopScreen();
		GUIManager.instance.PopScreen();
		
		state = State.WAIT_START;
	}
	
	//---------------------------------------------------
	void do_continue_save_restart_no(GUIComponent component, string logicParam)
	{
		// Only the restart confirm is popped, leaving the continue prompt showing, so its YES/NO
		// handlers are registered again.
		remove_yes_no();
		GUIManager.instance.PopScreen();
		
		GUIButton.RegisterHandler(GUIButtonLogic.YES, do_continue_save_yes);
		GUIButton.RegisterHandler(GUIButtonLogic.NO, do_continue_save_no);
	}
	
	//---------------------------------------------------
	void do_level_restart(GUIComponent component, string logicParam)
	{
		// Opens a restart confirm. Unlike the menu, loop, play and mute buttons, this handler does
		// not check m_controlsLocked.
		GUIButton.RegisterHandler(GUIButtonLogic.YES, do_restart_yes);
		GUIButton.RegisterHandler(GUIButtonLogic.NO, do_restart_no);
		if(GUIManager.instance[SCREEN_SURE_RESTART] != null)
		{	GUIManager.instance.PushScreen(SCREEN_SURE_RESTART);	}
		else
		{	GUIManager.instance.PushScreen(SCREEN_SURE);	}
	}
	
	//---------------------------------------------------
	void do_restart_yes(GUIComponent component, string logicParam)
	{
		remove_yes_no();
		
		// Restart runs before the screens are popped, so the countdown starts on a freshly reset
		// board.
		Restart();
		// Pop menu & dialog screens.
		for (int i = GUIManager.instance.activeScreenCount - 1; i >= 0; --i)
		{
			// Pops from the top down and stops at the game screen, so every menu and dialog above
			// it closes and the game screen stays.
			GUIScreen s = GUIManager.instance.activeScreens[i];
			if (s == gameScreen)
				break;
			GUIManager.instance.PopScreen(false);
		}
		// Goes back through the countdown; the setter does nothing if the state is already
		// WAIT_START.
		state = State.WAIT_START;
	}
	
	//---------------------------------------------------
	void do_restart_no(GUIComponent component, string logicParam)
	{
		// NO only closes the confirm screen, leaving the pause menu or whatever lies beneath it.
		remove_yes_no();
		GUIManager.instance.PopScreen();
	}
	
	//---------------------------------------------------
	void do_level_quit(GUIComponent component, string logicParam)
	{
		GUIButton.RegisterHandler(GUIButtonLogic.YES, do_sure_you_quit_yes);
		GUIButton.RegisterHandler(GUIButtonLogic.NO, do_sure_you_quit_no);
		if (GUIManager.instance[SCREEN_SURE_QUIT] != null)
		{	GUIManager.instance.PushScreen(SCREEN_SURE_QUIT);	}
		else
		{	GUIManager.instance.PushScreen(SCREEN_SURE);	}
	}
	
	//---------------------------------------------------
	void do_sure_you_quit_yes(GUIComponent component, string logicParam)
	{
		remove_yes_no();
		// Leaves through EXIT_WITH_SAVE, which the base class sends on to Exit and FINAL_EXIT.
		state = State.EXIT_WITH_SAVE;
	}
	
	//---------------------------------------------------
	void do_sure_you_quit_no(GUIComponent component, string logicParam)
	{
		remove_yes_no();
		GUIManager.instance.PopScreen();
	}

    #endregion GUI Callbacks
	
	#region String Handlers
	//---------------------------------------------------
	void hook_strings()
	{
		// Text keys that GUI strings resolve through these callbacks; unhook_strings removes the
		// same four names.
		StringManager.instance.RegisterHandler("levelTimeSeconds", get_level_time_seconds);
        StringManager.instance.RegisterHandler("levelTimeMinutes", get_level_time_minutes);
		StringManager.instance.RegisterHandler("awardTime", award_time);
		StringManager.instance.RegisterHandler("LevelName", get_level_name);
	}
	
	//---------------------------------------------------
	void unhook_strings()
	{
		StringManager.instance.UnRegisterHandler("levelTimeSeconds");
        StringManager.instance.UnRegisterHandler("levelTimeMinutes");
		StringManager.instance.UnRegisterHandler("awardTime");
		StringManager.instance.UnRegisterHandler("LevelName");
	}

	//---------------------------------------------------
	string get_count_down()
	{
		// Seconds left, truncated, plus one. For example, at timeInState 0.4 it gives 2.6 → 2 →
		// "3", and at 2.5 it gives 0.5 → "1". The last fraction of a second before the state ends
		// also shows "1".
		float deltaTime = (COMPOSE_YOURSELF_TIME - timeInState);
		return ((int)deltaTime + 1).ToString();
	}
	
	//---------------------------------------------------
	string get_level_time_seconds()
	{
		return TheTime.FormatSeconds(gameplayTime);
	}
	
	//---------------------------------------------------
	string get_level_time_minutes()
	{
		return TheTime.FormatMinutes(gameplayTime);
	}
	
	//---------------------------------------------------
	string get_level_name()
	{
		return levelDescription.name;
	}	
	#endregion String Handlers
	
	//---------------------------------------------------
	bool check_gui_pause()
	{
		// Walks from the top screen down; it only looks at screens above the game screen.
		bool pause = false;
		for (int i = GUIManager.instance.activeScreenCount - 1; i >= 0; --i)
		{
			GUIScreen s = GUIManager.instance.GetActiveScreen(i);
			if (s != null)
			{
				// Stop checking if we reach the game screen. Means we've gone as far back as we can.
				if (s == gameScreen)
					break;
				// Any one screen above the game screen that pauses game time is enough to keep the
				// level paused.
				if (s.pausesGameTime)
				{
					pause = true;
					break;
				}
			}
		}
		return pause;
	}
	
	//---------------------------------------------------
	protected void update_gold_lights()
	{
		// Remembered so a change of lit light can be detected after every light is turned off
		// below.
		AwardLight formerAwardLight = activeAwardLight;
		
		foreach(AwardLight light in m_awardLights)
		{	light.button.active = false;	}
		
		AwardLight currentAwardLight = null;
		// Lights the first target in ascending order that gameplayTime has not reached. For
		// example, with 60, 90 and 120, time 75 lights the 90 light.
		foreach(AwardLight light in m_awardLights)
		{
			if(gameplayTime < light.time)
			{
				light.button.active = true;
				currentAwardLight = light;
				break;
			}
		}
		
		// Passing a target plays the passed light's own in-game sound. Once every target is past,
		// the flag stops it from replaying each frame.
		if(formerAwardLight != null && formerAwardLight != currentAwardLight && !m_awardsFinished)
		{	SFX.PlayEffect(formerAwardLight.inGameSfx);	}
		
		// If we didn't find a new light because we passed everything, light the last one
		if(currentAwardLight == null)
		{
			// With every target passed, the last and largest light stays lit. The flag is set
			// after the sound check above, so the final crossing still plays once.
			currentAwardLight = m_awardLights[m_awardLights.Count - 1];
			currentAwardLight.button.active = true;
			m_awardsFinished = true;
		}
	}
	
	//---------------------------------------------------
	string award_time()
	{
		// Shows the next target not yet reached. Past all of them it shows the last one, matching
		// the light update_gold_lights keeps lit.
		foreach(AwardLight light in m_awardLights)
		{
			if(gameplayTime < light.time)
			{	return TheTime.FormatTime(light.time);	}
		}
		
		return TheTime.FormatTime(m_awardLights[m_awardLights.Count - 1].time);
	}

	//---------------------------------------------------
	private void flip_background_image(bool toLevelImage)
	{
		// Works only when the level names a background image and a control to show it in;
		// otherwise neither direction changes anything.
		if (m_description.backgroundImage.resource != null && 
			m_description.backgroundGUIControl != null && 
			m_description.backgroundGUIControl != string.Empty &&
			m_levelScreen != null)
		{
			GUITexture backgroundImage = m_levelScreen.FindComponent<GUITexture>(m_description.backgroundGUIControl);
			if (backgroundImage != null)
			{
				if(toLevelImage)
				{
					// The screen's own texture is kept so the false call can put it back. The true
					// call has to come first for that restore to work.
					m_origLevelImage = backgroundImage.texture.resource.texture;
					backgroundImage.instantiatedTexture = m_description.backgroundImage.resource.texture;
				}
				else
				{
					// Restores whatever the true call saved.
					backgroundImage.instantiatedTexture = m_origLevelImage;
				}
			}
		}
	}
	
	//---------------------------------------------------
	void OnMuteKey(object obj, Board.MuteKeyEventArgs args)
	{
		int muteRow = args.muteRow;
		
		// A row from the board is used only if it is in range for the board height and has a
		// button; Select() then acts on that button.
		if(muteRow >= 0 && muteRow < board.CountY && m_muteButtons[muteRow] != null)
		{	m_muteButtons[muteRow].Select();	}
	}
	
	//---------------------------------------------------
	void OnMuteSelection(object obj, Board.MuteKeyEventArgs args)
	{
		// Highlights exactly the row the board reports and clears the rest; a row matching no
		// button clears them all.
		for(int i = 0; i < m_muteButtons.Length; ++i)
		{
			if(m_muteButtons[i] != null)
			{	m_muteButtons[i].selected = (i == args.muteRow);	}
		}
	}
	
	//---------------------------------------------------
	void transition_to_gui_clear()
	{
		// Save off the level render transition.
		GUITransition trans = gameScreen.transition;
		// Make sure it doesn't get disposed when we clear the game screen which changes the texture
		gameScreen.transition = null; 
		
		// Next screen will get transition from the level's outro transition
		GUIManager.instance.topMost.transition = trans; 
		// Dispose of the previous screen's transition since it won't be used.
		// 	We'll do this for all the screens we're going to pop off the list.
		for (int i = GUIManager.instance.activeScreenCount - 2; i >= 0; --i)
		{
			// Starts one below the top, because the top screen now holds the game screen's
			// transition and must keep it.
			GUITransition screenTrans = GUIManager.instance.activeScreens[i].transition;
			if (screenTrans != null)
			{
				screenTrans.Dispose();
				GUIManager.instance.activeScreens[i].transition = null;
			}	
		}
		
		GUIManager.instance.Clear();		
	}

	#region Enter States
	//---------------------------------------------------
	protected virtual void OnEnterWaitStart()
	{
		// Registered only for the countdown; OnExitWaitStart removes it.
		StringManager.instance.RegisterHandler("CountDown", get_count_down);
		do_compose_yourself();
		
		Pause(true);
		board.frozen = true;
		// Controls stay locked after the countdown ends and are only unlocked in OnEnterGameplay.
		m_controlsLocked = true;
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterContinuePrevious()
	{
		// The continue dialog's YES and NO handlers decide what comes next; the base class has no
		// update for this state.
		do_continue_from_save();
	}
	
	protected virtual void OnEnterFirstGameplay()
	{
		// Clears penalties once, at the start of a fresh run, then moves straight on to GAMEPLAY.
		m_penaltyTime = 0.0f;
		
		state = Level.State.GAMEPLAY;
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterGameplay()
	{
		// Undoes the locks set by WAIT_START and DIALOG_UP.
		m_controlsLocked = false;
		board.frozen = false;
		
		// Music already playing, for example after a dialog, is left running; otherwise it starts
		// with -1 when Repeat is set and 1 when not.
		if(m_music.Playing == false)
		{
			Debug.Log("Kicking off the music: " + music.Repeat);
			m_music.Play(m_music.Repeat ? -1 : 1);
		}
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterHintsUp()
	{
		// Pauses only the game clock, not the music, unlike Pause; OnExitHintsUp unpauses it and
		// unfreezes the board.
		TheTime.instance.paused = true;
		TheControls.instance.SetIdle();
		board.frozen = true;
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterSelectHint()
	{
		// Only the game screen is frozen here; OnExitSelectHint unfreezes it.
		gameScreen.frozen = true;
	}

	//---------------------------------------------------
	protected virtual void OnEnterDialogUp()
	{
		// OnExitDialogUp reverses each step, so leaving the dialog restores clock, music, board
		// and controls.
		this.Pause(true);
		m_controlsLocked = true;
		board.frozen = true;
		TheControls.instance.SetIdle();
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterAddFinal()
	{
		// Piece states are refreshed before the final piece is shown. Controls lock, and in this
		// class nothing moves on from ADD_FINAL because OnUpdateAddFinal is empty.
		board.UpdateAllPieceStates();
		board.showFinalPiece = true;
        SFX.PlayEffect(SoundEffect.BOARD_SOLVED);
		m_controlsLocked = true;
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterRevealBlocked()
	{
		SFX.PlayEffect(SoundEffect.HINT);
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterRevealSkippable()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterSummary()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterHiscore()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterExitWithSave()
	{
		// Exit saves, clears the GUI and sets FINAL_EXIT from inside this enter hook, so this
		// state lasts only for the nested change.
		Exit();
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterExitReset()
	{
		Exit();
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterWaitInternet()
	{
		// In this base class waiting for the network also exits straight away.
		Exit();
	}
	
	//---------------------------------------------------
	protected virtual void OnEnterInternetResult()
	{
	}

	//---------------------------------------------------
	protected virtual void OnEnterFinalExit()
	{
	}
	#endregion Enter States
	
	#region Exit States
	//---------------------------------------------------
	protected virtual void OnExitWaitStart()
	{
		// Unregisters the countdown text and resumes clock and music; the board stays frozen until
		// GAMEPLAY.
		StringManager.instance.UnRegisterHandler("CountDown");
		Pause(false);
	}
	
	//---------------------------------------------------
	protected virtual void OnExitContinuePrevious()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitFirstGameplay()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitGameplay()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitHintsUp()
	{
		// Undoes OnEnterHintsUp; controls set idle on entry are not restored here.
		TheTime.instance.paused = false;
		board.frozen = false;
	}
	
	//---------------------------------------------------
	protected virtual void OnExitSelectHint()
	{
		gameScreen.frozen = false;
	}
	
	//---------------------------------------------------
	protected virtual void OnExitDialogUp()
	{
		// Resuming is not tied to the next state; whatever state follows DIALOG_UP starts with the
		// game unpaused.
		this.Pause(false);
		board.frozen = false;
		m_controlsLocked = false;
	}
	
	//---------------------------------------------------
	protected virtual void OnExitAddFinal()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitRevealBlocked()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitRevealSkippable()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitSummary()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitHiscore()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitExitWithSave()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitExitReset()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitWaitInternet()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitInternetResult()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnExitFinalExit()
	{
        state = State.FINAL_EXIT;
	}
	#endregion Exit States
	
	#region Update States
	//---------------------------------------------------
	protected virtual void OnUpdateWaitStart()
	{
		// After COMPOSE_YOURSELF_TIME seconds the countdown screen pushed in OnEnterWaitStart is
		// popped and play begins.
		if( timeInState > COMPOSE_YOURSELF_TIME)
		{
			GUIManager.instance.PopScreen();
			state = State.FIRST_GAMEPLAY;
		}
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateContinuePrevious()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateFirstGameplay()
	{
	}

	//---------------------------------------------------
	protected virtual void OnUpdateGameplay()
	{
		// Waits until the board is solved and has stopped moving, so the final piece is not added
		// mid-animation.
		if (m_board.IsSolved() && !m_board.IsMoving)
		{
			state = State.ADD_FINAL;
		}
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateHintsUp()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateSelectHint()
	{
	}

	//---------------------------------------------------
	protected virtual void OnUpdateDialogUp()
	{
		// Stays paused while any screen above the game screen pauses game time; once none does,
		// play resumes.
		if (!check_gui_pause())
		{
			state = State.GAMEPLAY;
		}
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateAddFinal()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateRevealBlocked()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateRevealSkippable()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateSummary()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateHiscore()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateExitWithSave()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateExitReset()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateWaitInternet()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateInternetResult()
	{
	}
	
	//---------------------------------------------------
	protected virtual void OnUpdateFinalExit()
	{
		// Waits until Clear has emptied the screen list before tearing anything down.
		if (GUIManager.instance.activeScreenCount == 0)
        {
			// The clock starts again from zero, so the controls start again too: a click still
			// waiting for its double would wait out the old time, and eat the next press.
			TheTime.instance.StartLevel();
			TheControls.instance.SetIdle();
			// Stop has to run before DeactivateLevel, while the music and handlers still exist to
			// be released.
			Stop();
			
			Debug.Log("!!!!!!  OnUpdateFinalExit  !!!!!!");
			TheGame.instance.DeactivateLevel();
			// Instantiated resources are dumped before the garbage collection passes below, so
			// what they free can be reclaimed.
			TheResourceManager.instance.DumpInstantiatedResources();
            Debug.Log(string.Format("About to collect garbage: total memory = {0}", System.GC.GetTotalMemory(false)));
			// Two collect-and-finalize passes, logging total memory before and after; objects
			// freed by finalizers in the first pass can be collected in the second.
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
            Debug.Log(string.Format("Just collected garbage: total memory = {0}", System.GC.GetTotalMemory(false)));
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
            Debug.Log(string.Format("Just collected garbage: total memory = {0}", System.GC.GetTotalMemory(false)));
			
			// Returns to the level select screen, which needs the empty GUI stack this update
			// waited for.
			GUIManager.instance.GotoScreen("Level Select");
		}
	}
	#endregion Update States
}
