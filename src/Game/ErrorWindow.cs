/*
 * Shows one modal error message at a time. Show only records a pending message, so a second call
 * before the next Update replaces the first, and the static Update opens a window for it when none
 * is active. The window takes over the dismiss button after saving any existing handler, makes its
 * screen modal and copies the localised text of the label named after the message into its text
 * box. Dismissing restores the saved handler, clears the modal and frees the slot, so a message
 * queued meanwhile appears on the next Update.
 */
using System;
using UnityEngine;

public class ErrorWindow
{
	protected const string SCREEN_ERROR = "Error";
	private GUIScreen m_screen;
	private ErrorWindow.Message m_message;
	private GUIButton.ButtonHandler m_oldHandler;
	/// <summary>
	/// Pending message, NA when there is none; it is kept while a window is open and consumed when
	/// the next window is created.
	/// </summary>
	private static ErrorWindow.Message ms_displayMessage = ErrorWindow.Message.NA;
	private static ErrorWindow ms_activeWindow = null;

	public enum Message
	{
		NA = -1,
		SaveCorrupt = 0
	}

	public static void Show(ErrorWindow.Message msg)
	{
		ErrorWindow.ms_displayMessage = msg;
	}

	public static void Update()
	{
		if (ErrorWindow.ms_displayMessage != ErrorWindow.Message.NA && ErrorWindow.ms_activeWindow == null)
		{
			ErrorWindow.ms_activeWindow = new ErrorWindow(ErrorWindow.ms_displayMessage);
			ErrorWindow.ms_displayMessage = ErrorWindow.Message.NA;
		}
	}

	public ErrorWindow(ErrorWindow.Message message)
	{
		this.m_screen = GUIManager.instance[ErrorWindow.SCREEN_ERROR];
		this.m_message = message;
		this.m_oldHandler = GUIButton.GetHandler(GUIButtonLogic.MenuDismiss);
		if (this.m_oldHandler != null)
		{
			GUIButton.RemoveHandler(GUIButtonLogic.MenuDismiss);
		}
		GUIButton.RegisterHandler(GUIButtonLogic.MenuDismiss, new GUIButton.ButtonHandler(this.handle_dismiss));
		this.set_modal();
		this.disable_text();
		this.assign_message(message);
	}

	private void disable_text()
	{
		if (this.m_screen != null)
		{
			// Labels are named after Message members, so hiding every name hides every message
			// label.
			string[] names = Enum.GetNames(typeof(ErrorWindow.Message));
			for (int i = 0; i < names.Length; i++)
			{
				string text = names[i];
				GUIComponent gUIComponent = this.m_screen.FindComponent<GUILabel>(text);
				if (gUIComponent != null)
				{
					gUIComponent.enabled = false;
				}
			}
		}
	}

	private void assign_message(ErrorWindow.Message msg)
	{
		if (this.m_screen != null)
		{
			GUITextBox gUITextBox = this.m_screen.FindComponent<GUITextBox>("box");
			GUILabel gUILabel = this.m_screen.FindComponent<GUILabel>(msg.ToString());
			if (gUILabel != null && gUITextBox != null)
			{
				gUITextBox.valign = GUITextBox.VAlign.CENTRE;
				gUITextBox.displayText = gUILabel.labelText.localised;
			}
		}
	}

	private void set_modal()
	{
		GUIManager.instance.SetModal(this.m_screen);
	}

	private void handle_dismiss(GUIComponent component, string param)
	{
		GUIButton.RemoveHandler(GUIButtonLogic.MenuDismiss);
		if (this.m_oldHandler != null)
		{
			GUIButton.RegisterHandler(GUIButtonLogic.MenuDismiss, this.m_oldHandler);
		}
		GUIManager.instance.ClearModal();
		ErrorWindow.ms_activeWindow = null;
	}
}
