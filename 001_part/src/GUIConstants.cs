using System;

/// <summary>
/// Serializable, and apart from NONE no member has an explicit value, so each stored number comes
/// from position; inserting or reordering members shifts every later value and changes what saved
/// data means.
/// </summary>
[Serializable]
public enum GUIButtonLogic {NONE = 0,
			PLAY_BUTTON,   LOOP_BUTTON,    HINT_BUTTON,   MENU_BUTTON,
			MUTE_ROW1,     MUTE_ROW2,      MUTE_ROW3,     MUTE_ROW4,     MUTE_ROW5,     MUTE_ROW6,     MUTE_ROW7,
			PUSH_SCREEN,   POP_SCREEN,     GOTO_SCREEN,   LEVEL_SELECT_PLAY,   LEVEL_SELECT_REMIX,  LEVEL_SELECT_RESTART,
			YES,           NO,             LEVEL_RESTART, LEVEL_QUIT,
			SCROLL_LEFT,   SCROLL_RIGHT,   SCROLL_UP,     SCROLL_DOWN,
			BRONZE_LIGHT,  SILVER_LIGHT,   PERSONAL_BEST_LIGHT,  PERSONAL_BEST_NO_LIGHT,  GOLD_LIGHT,  NO_LIGHT,
			FAKE_KEYBOARD, 
			SKIP_TRIUMPH,
			SUMMARY_BRONZE_MINI_LIGHT,   SUMMARY_SILVER_MINI_LIGHT,   SUMMARY_GOLD_MINI_LIGHT,  SUMMARY_NO_MINI_LIGHT,  
			SUMMARY_IMPROVED_LIGHT,      SUMMARY_EQUALS_LIGHT,        SUMMARY_WORSE_LIGHT,
			SUMMARY_IMPROVED_TEXT,       SUMMARY_EQUALS_TEXT,         SUMMARY_WORSE_TEXT
	       };

/// <summary>
/// DISPLAY_ONLY goes with the light and text entries above.
/// </summary>
public enum GUIButtonType { PRESS, TOGGLE, DISPLAY_ONLY };

public enum GUITransitionTypes 
           { 
             NONE,
             FADE_IN,
             FADE_OUT,
             FADE_INOUT,
             SLIDE_FROM_RIGHT,
             SLIDE_PIECES_RIGHT
           };
