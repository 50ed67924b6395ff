/*
 * Runs the end-of-level summary. It compares the run's time and the stored personal best against
 * the level's medal times, and shows or hides award buttons to match. It also takes over several
 * text tags for a while, so that screen labels show the times. The constructor finds the buttons,
 * sets their state, pushes the screen and then hooks the string and dismiss handlers. Update
 * returns false once dismiss is pressed. Terminate puts back any handlers that were replaced.
 */
using UnityShim;
using System.Collections.Generic;

public class SummaryScreen
{
	protected const string SCREEN_SUMMARY = "Summary";

	private GUIButton[] m_magicButtons;
	/// <summary>
	/// Order here sets the slots in m_magicButtons: each button on the screen is stored at the
	/// index of its logic.
	/// </summary>
	private GUIButtonLogic[] m_magicButtonLogics = {
		GUIButtonLogic.SUMMARY_BRONZE,		GUIButtonLogic.SUMMARY_SILVER,		GUIButtonLogic.SUMMARY_GOLD,
		GUIButtonLogic.SUMMARY_IMPROVEMENT,	GUIButtonLogic.SUMMARY_NO_IMPROVEMENT,	GUIButtonLogic.SUMMARY_NA_BEST,		GUIButtonLogic.SUMMARY_BRONZE_BEST,
		GUIButtonLogic.SUMMARY_SILVER_BEST,	GUIButtonLogic.SUMMARY_GOLD_BEST,	GUIButtonLogic.SUMMARY_NA_BEST_BEST,
		GUIButtonLogic.SUMMARY_BRONZE_SOS,  GUIButtonLogic.SUMMARY_SILVER_SOS,  GUIButtonLogic.SUMMARY_GOLD_SOS,
		GUIButtonLogic.SUMMARY_BETTER,		GUIButtonLogic.SUMMARY_EQUALS,		GUIButtonLogic.SUMMARY_WORSE
	};

	private enum Award
	{
		/// <summary>
		/// Values 0 to 3 index the four buttons passed to set_award, so this order must match the
		/// order of those arguments.
		/// </summary>
		BRONZE,
		SILVER,
		GOLD,
		NA
	}

	private enum Improvement
	{
		/// <summary>
		/// NA is -1, so passing it to set_award matches no index and turns the whole group off. The
		/// other values take 0 to 2.
		/// </summary>
		NA = -1,
		IMPROVED,
		EQUALS,
		WORSE
	}

	private float m_gameTime;
	private float m_displayTimeLHS;
	private LevelDescription2 m_description;
	private bool m_finished;
	private Dictionary<string, StringManager.StringHandler> m_oldHandlers = new Dictionary<string, StringManager.StringHandler>();

	public SummaryScreen( float gameTime, LevelDescription2 description )
	{
		m_gameTime = gameTime;
		m_description = description;
		m_displayTimeLHS = gameTime;

		/* grab all the magic buttons
		 */
		GUIScreen screen = GUIManager.instance[ SCREEN_SUMMARY ];
		// If the screen is not found, m_magicButtons stays null and update_state is never run.
		if ( screen != null )
			grab_buttons( screen );
		
		/* push summary screen
		 */
		GUIManager.instance.PushScreen( SCREEN_SUMMARY );
		hook_strings();

		m_finished = false;
	}

	public void Terminate()
	{
		unhook_strings();
	}

	public bool Update()
	{
		return !m_finished;
	}

	private void grab_buttons( GUIScreen screen )
	{
		m_magicButtons = new GUIButton[m_magicButtonLogics.Length];

		GUIButton button;
		int idx;
		foreach ( Resource resource in screen.components )
		{
			button = resource as GUIButton;
			if ( button != null )
			{
				// Buttons whose logic is not listed are ignored. If two buttons share a logic, the
				// later one is kept.
				idx = System.Array.IndexOf( m_magicButtonLogics, button.logic );
				if ( idx >= 0 )
					m_magicButtons[idx] = button;
			}
		}
		
		update_state();
	}

	private void update_state()
	{
		Award award;
		
		/* time stuff
		 */
		award = get_award( m_gameTime );
		set_award( (int)award,
			GUIButtonLogic.SUMMARY_BRONZE,
			GUIButtonLogic.SUMMARY_SILVER,
			GUIButtonLogic.SUMMARY_GOLD,
			GUIButtonLogic.SUMMARY_NA_BEST
			);

		award = get_award( m_description.personalBest );
		set_award( (int)award,
			GUIButtonLogic.SUMMARY_BRONZE_BEST,
			GUIButtonLogic.SUMMARY_SILVER_BEST,
			GUIButtonLogic.SUMMARY_GOLD_BEST,
			GUIButtonLogic.SUMMARY_NA_BEST_BEST
			);

		Improvement improvement = get_improvement();
		set_award( (int)improvement,
			GUIButtonLogic.SUMMARY_BETTER,
			GUIButtonLogic.SUMMARY_EQUALS,
			GUIButtonLogic.SUMMARY_WORSE
			);
		set_award( (int)improvement,
			GUIButtonLogic.SUMMARY_BRONZE_SOS,
			GUIButtonLogic.SUMMARY_SILVER_SOS,
			GUIButtonLogic.SUMMARY_GOLD_SOS
			);

		// EQUALS also counts as improvement here, so only a slower time shows the no-improvement
		// button.
		if ( improvement != Improvement.WORSE )
		{
			set_button( GUIButtonLogic.SUMMARY_IMPROVEMENT, true );
			set_button( GUIButtonLogic.SUMMARY_NO_IMPROVEMENT, false );
		}
		else
		{
			set_button( GUIButtonLogic.SUMMARY_IMPROVEMENT, false );
			set_button( GUIButtonLogic.SUMMARY_NO_IMPROVEMENT, true );
		}
	}

	/// <summary>
	/// Turns on only the button at position idx among logics and turns the rest off. For example,
	/// idx 2 with bronze, silver, gold and none activates gold. An idx outside the range turns them
	/// all off.
	/// </summary>
	private void set_award( int idx, params GUIButtonLogic[] logics )
	{
		for ( int i = 0; i < logics.Length; i++ )
		{
			GUIButtonLogic logic = logics[i];
			if ( i == idx )
				set_button( logic, true );
			else
				set_button( logic, false );
		}
	}

	private void set_button( GUIButtonLogic logic, bool isSet )
	{
		int idx = System.Array.IndexOf( m_magicButtonLogics, logic );
		if ( idx >= 0 )
		{
			GUIButton button = m_magicButtons[idx];
			if ( button != null )
				button.active = isSet;
		}
	}

	private Award get_award( float time )
	{
		Award award = Award.NA;
		// Thresholds are checked gold first and must be strictly beaten. With gold 30 and silver
		// 40, a time of 30.0 gets silver; with bronze 50, a time of 45 gets bronze.
		if ( time < m_description.goldTime )
			award = Award.GOLD;
		else if ( time < m_description.silverTime )
			award = Award.SILVER;
		else if ( time < m_description.bronzeTime )
			award = Award.BRONZE;

		return award;
	}

	private Improvement get_improvement()
	{
		Improvement improvement = Improvement.EQUALS;
		// A lower time is better, and an exact tie gives EQUALS.
		if ( m_gameTime < m_description.personalBest )
			improvement = Improvement.IMPROVED;
		else if ( m_gameTime > m_description.personalBest )
			improvement = Improvement.WORSE;

		return improvement;
	}

	private void hook_strings()
	{
		handle_string( "levelTimeSeconds", get_level_time_seconds );
		handle_string( "levelTimeMinutes", get_level_time_minutes );

		handle_string( "newTime", get_new_time );
		handle_string( "oldTime", get_old_time );

		GUIButton.RegisterHandler( GUIButtonLogic.DISMISS_SUMMARY, handle_dismiss );
	}
	private void unhook_strings()
	{
		GUIButton.RemoveHandler( GUIButtonLogic.DISMISS_SUMMARY );

		unhandle_string( "levelTimeSeconds" );
		unhandle_string( "levelTimeMinutes" );

		unhandle_string( "newTime" );
		unhandle_string( "oldTime" );
	}

	private void handle_string( string tag, StringManager.StringHandler handler )
	{
		// Saves any handler already on the tag so unhandle_string can put it back. Hooking a tag
		// twice without unhooking it makes Dictionary.Add throw.
		StringManager.StringHandler oldHandler = StringManager.instance.GetHandler( tag );
		if ( oldHandler != null )
		{
			m_oldHandlers.Add( tag, oldHandler );
			StringManager.instance.UnRegisterHandler( tag );
		}
		StringManager.instance.RegisterHandler( tag, handler );
	}

	private void unhandle_string( string tag )
	{
		// Tags with no saved handler are simply left unregistered.
		StringManager.instance.UnRegisterHandler( tag );
		if ( m_oldHandlers.ContainsKey( tag ) )
		{
			StringManager.instance.RegisterHandler( tag, m_oldHandlers[tag] );
			m_oldHandlers.Remove( tag );
		}
	}

	private void handle_dismiss( GUIComponent component, string param )
	{
		m_finished = true;
	}
	
	#region String Handlers

	private string get_level_time_seconds()
	{
		// m_displayTimeLHS is set to gameTime in the constructor and never changed afterwards.
		return TheTime.FormatSeconds( m_displayTimeLHS );
	}

	private string get_level_time_minutes()
	{
		return TheTime.FormatMinutes( m_displayTimeLHS );
	}

	private string get_new_time()
	{
		return TheTime.FormatTime( m_gameTime );
	}

	private string get_old_time()
	{
		return TheTime.FormatTime( m_description.personalBest );
	}

	#endregion String Handlers
}
