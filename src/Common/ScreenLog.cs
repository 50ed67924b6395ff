/*
 * Keeps the last twenty messages and draws them as text lines near the bottom of the screen,
 * oldest at the top.
 */
using System.Collections;

using UnityShim;

public class ScreenLog
{
	private const int MAX_MESSAGES = 20;

	private const int LINE_SIZE = 12;
	private const int XPOS = 20;
	private const int WIDTH = 1260;
	private const int HEIGHT = (240);

	private static ScreenLog s_instance = null;
	public static ScreenLog instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = new ScreenLog();
			}
			return s_instance;
		}
	}
	private ArrayList m_messages = null;

	private ScreenLog()
	{
		m_messages = new ArrayList();
	}

	public static void AddMessage(string message)
	{
		ScreenLog self = instance;
		if (self.m_messages.Count == MAX_MESSAGES)
		{
			self.m_messages.RemoveAt(0);
		}
		self.m_messages.Add(message);
	}

	public void OnGUI()
	{
		int count = m_messages.Count;
		// Example: 20 messages on a 544-pixel screen start at 544 - 12 * 21 = 292 and end at 520,
		// one line above the bottom. Non-string entries draw nothing and take no line.
		int yos = Screen.height - LINE_SIZE * (count + 1);
		for (int i = 0; i < count; ++ i)
		{
			string msg = m_messages[i] as string;
			if (msg != null)
			{
				FontRenderer.instance.RenderText(msg, Font.defaultFont, new Vector2(XPOS, yos));
				yos += LINE_SIZE;
			}
		}
	}
}
