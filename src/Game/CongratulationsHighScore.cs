/*
 * Runs a high-score name-entry dialog as a state machine that the owner steps by calling Update
 * each frame until it returns false. The constructor shows the screen and claims the dismiss
 * button, and the first Update finds the on-screen keyboard, which the state setter then opens and
 * waits on. A finished entry is accepted, cancelled, or rejected for its length. A rejected entry
 * leaves a message in the text box until five seconds pass or the player dismisses it, and then
 * the keyboard reopens. Dismissing at any other time aborts, and reaching FINISHED releases the
 * dismiss handler.
 */
using System;
using UnityEngine;

public class CongratulationsHighScore
{
	protected const string SCREEN_CONGRATULATIONS = "CongratulationsHighScore";
	/// <summary>
	/// Seconds a length message stays up before the keyboard reopens; compared with timeInState
	/// while in SHOW_USER.
	/// </summary>
	private const float SHOW_TIME = 5f;
	/// <summary>
	/// Inclusive bounds on the entered name's length, checked in update_state.
	/// </summary>
	private const int MIN_NAME_LENGTH = 3;
	private const int MAX_NAME_LENGTH = 30;
	private CongratulationsHighScore.State m_state;
	/// <summary>
	/// Reset by the state setter on every change, so timeInState measures time spent in the current
	/// state.
	/// </summary>
	private DateTime m_enterStamp = DateTime.Now;
	private bool m_aborted;
	private GUIKeyboard m_keyboard;
	private string m_result = string.Empty;
	private GUIScreen m_screen;

	/// <summary>
	/// GET_NAME, TOO_SHORT, TOO_LONG and ALL_GOOD are passed through at once by the state setter,
	/// while INITIALISED, WAIT_NAME and SHOW_USER are left only through update_state or
	/// handle_dismiss.
	/// </summary>
	private enum State
	{
		INITIALISED = 0,
		GET_NAME = 1,
		WAIT_NAME = 2,
		TOO_SHORT = 3,
		TOO_LONG = 4,
		SHOW_USER = 5,
		ALL_GOOD = 6,
		FINISHED = 7
	}

	private float timeInState
	{
		get
		{
			// Wall-clock time, so Unity's time scale does not affect it.
			DateTime now = DateTime.Now;
			return (float)(now - this.m_enterStamp).TotalSeconds;
		}
	}

	private CongratulationsHighScore.State state
	{
		get
		{
			return this.m_state;
		}
		set
		{
			// Only a real change acts, so the starting INITIALISED value never runs its case here
			// and assigning the same state again does not restart the timer.
			if (value != this.m_state)
			{
				this.m_state = value;
				this.m_enterStamp = DateTime.Now;
				this.decide_visible(this.m_screen, this.m_state);
				// Transient states assign the next state recursively, and each nested assignment
				// resets the stamp and refreshes the text box again. After TOO_SHORT the timer
				// therefore counts from entering SHOW_USER, and the message stays because
				// SHOW_USER leaves the box unchanged.
				switch (value)
				{
					case CongratulationsHighScore.State.INITIALISED:
						this.state = CongratulationsHighScore.State.GET_NAME;
						break;
					case CongratulationsHighScore.State.GET_NAME:
						this.m_keyboard.Display();
						this.state = CongratulationsHighScore.State.WAIT_NAME;
						break;
					case CongratulationsHighScore.State.WAIT_NAME:
					case CongratulationsHighScore.State.SHOW_USER:
						break;
					case CongratulationsHighScore.State.TOO_SHORT:
						this.decide_visible(this.m_screen, CongratulationsHighScore.State.TOO_SHORT);
						this.state = CongratulationsHighScore.State.SHOW_USER;
						break;
					case CongratulationsHighScore.State.TOO_LONG:
						this.decide_visible(this.m_screen, CongratulationsHighScore.State.TOO_LONG);
						this.state = CongratulationsHighScore.State.SHOW_USER;
						break;
					case CongratulationsHighScore.State.ALL_GOOD:
						this.state = CongratulationsHighScore.State.FINISHED;
						break;
					case CongratulationsHighScore.State.FINISHED:
						this.Terminate();
						break;
				}
			}
		}
	}

	public bool canceled
	{
		get
		{
			// True until the keyboard has been found, then follows the keyboard's own cancel flag;
			// an aborting dismiss also makes it true.
			bool result = true;
			if (this.m_keyboard != null)
			{
				result = this.m_keyboard.canceled;
			}
			return result || this.m_aborted;
		}
	}

	public string text
	{
		get
		{
			return this.m_result;
		}
	}

	public CongratulationsHighScore()
	{
		// The screen is pushed and kept now, for a dismiss before the first Update; m_keyboard is
		// only looked up on the first Update.
		GUIManager.instance.PushScreen(CongratulationsHighScore.SCREEN_CONGRATULATIONS);
		GUIButton.RegisterHandler(GUIButtonLogic.MenuDismiss, new GUIButton.ButtonHandler(this.handle_dismiss));
		GUIScreen gUIScreen = GUIManager.instance[CongratulationsHighScore.SCREEN_CONGRATULATIONS];
		this.m_screen = gUIScreen;
		GUILabel tooShortLabel = gUIScreen.FindComponent<GUILabel>("tooShort");
		GUILabel tooLongLabel = gUIScreen.FindComponent<GUILabel>("tooLong");
		if (tooShortLabel != null)
		{
			tooShortLabel.enabled = false;
		}
		if (tooLongLabel != null)
		{
			tooLongLabel.enabled = false;
		}
	}

	public bool Update()
	{
		this.update_state();
		// Returns false once FINISHED, so the caller knows to stop stepping the dialog.
		return this.state != CongratulationsHighScore.State.FINISHED;
	}

	public void Terminate()
	{
		// Reached through the FINISHED state, which releases the button claimed in the
		// constructor.
		GUIButton.RemoveHandler(GUIButtonLogic.MenuDismiss);
	}

	private void handle_dismiss(GUIComponent component, string param)
	{
		// A dismiss while a length message shows skips the rest of the wait and reopens the
		// keyboard; at any other point it aborts the dialog.
		if (this.state == CongratulationsHighScore.State.SHOW_USER)
		{
			this.state = CongratulationsHighScore.State.GET_NAME;
		}
		else
		{
			this.m_aborted = true;
			this.state = CongratulationsHighScore.State.FINISHED;
		}
	}

	/// <summary>
	/// Hides both message labels, which only supply localised text, then sets the text box to the
	/// matching message for TOO_SHORT or TOO_LONG. SHOW_USER leaves the box as it is, so the
	/// message persists, and every other state clears it.
	/// </summary>
	private void decide_visible(GUIScreen screen, CongratulationsHighScore.State state)
	{
		GUILabel tooShortLabel = screen.FindComponent<GUILabel>("tooShort");
		GUILabel tooLongLabel = screen.FindComponent<GUILabel>("tooLong");
		GUITextBox gUITextBox = screen.FindComponent<GUITextBox>("box");
		if (tooShortLabel != null)
		{
			tooShortLabel.enabled = false;
		}
		if (tooLongLabel != null)
		{
			tooLongLabel.enabled = false;
		}
		switch (state)
		{
			case CongratulationsHighScore.State.TOO_SHORT:
				if (gUITextBox != null)
				{
					gUITextBox.displayText = tooShortLabel.labelText.localised;
				}
				break;
			case CongratulationsHighScore.State.TOO_LONG:
				if (gUITextBox != null)
				{
					gUITextBox.displayText = tooLongLabel.labelText.localised;
				}
				break;
			case CongratulationsHighScore.State.SHOW_USER:
				break;
			default:
				if (gUITextBox != null)
				{
					gUITextBox.displayText = string.Empty;
				}
				break;
		}
	}

	private void update_state()
	{
		switch (this.state)
		{
			case CongratulationsHighScore.State.INITIALISED:
				// Retried on every Update until the screen is registered; the keyboard must be
				// found before GET_NAME, whose setter case displays it.
				this.m_screen = GUIManager.instance[CongratulationsHighScore.SCREEN_CONGRATULATIONS];
				if (this.m_screen != null)
				{
					this.m_keyboard = this.m_screen.FindComponent<GUIKeyboard>("keyboard");
					this.state = CongratulationsHighScore.State.GET_NAME;
				}
				break;
			case CongratulationsHighScore.State.WAIT_NAME:
				if (this.m_keyboard.finished)
				{
					this.m_result = this.m_keyboard.text;
					// A cancelled dialog ends the entry. Examples: "AB" is too short, a 31-character
					// name is too long, and 3 to 30 characters are accepted.
					if (this.m_keyboard.canceled)
					{
						this.state = CongratulationsHighScore.State.FINISHED;
					}
					else if (string.IsNullOrEmpty(this.m_result) || this.m_result.Length < CongratulationsHighScore.MIN_NAME_LENGTH)
					{
						this.state = CongratulationsHighScore.State.TOO_SHORT;
					}
					else if (this.m_result.Length > CongratulationsHighScore.MAX_NAME_LENGTH)
					{
						this.state = CongratulationsHighScore.State.TOO_LONG;
					}
					else
					{
						this.state = CongratulationsHighScore.State.ALL_GOOD;
					}
				}
				break;
			case CongratulationsHighScore.State.SHOW_USER:
				// Example: an Update 5.2 seconds after entering SHOW_USER exceeds SHOW_TIME and
				// reopens the keyboard, while exactly 5 seconds does not.
				if (this.timeInState > CongratulationsHighScore.SHOW_TIME)
				{
					this.state = CongratulationsHighScore.State.GET_NAME;
				}
				break;
		}
	}
}
