/*
 * Replaces tags written as <word> in text with strings produced on demand by handlers registered
 * under that word, matched without regard to case.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class StringManager
{
	static readonly StringManager s_instance = new StringManager();
	public static StringManager instance { get { return s_instance; } }

	public delegate string StringHandler();

	private Regex m_tagRegex;

	private Dictionary<string, StringHandler> m_handlers;

	private StringManager()
	{
		string pattern = @"\<([\w]+)\>";
		m_tagRegex = new Regex(pattern,  RegexOptions.IgnoreCase);
		m_handlers = new Dictionary<string, StringHandler>();
	}

	/// <summary>
	/// Tags are stored lower-cased, so "Score" and "score" share one entry, and registering again
	/// replaces the handler.
	/// </summary>
	public void RegisterHandler(string tag, StringHandler handler)
	{
		if (!m_handlers.ContainsKey(tag.ToLower()))
		{
			m_handlers.Add(tag.ToLower(), handler);
		}
		else
		{
			m_handlers[tag.ToLower()] = handler;
		}
	}

	public void UnRegisterHandler(string tag)
	{
		if (m_handlers.ContainsKey(tag.ToLower()))
		{
			m_handlers.Remove(tag.ToLower());
		}
	}

	public StringHandler GetHandler(string tag)
	{
		if (m_handlers.ContainsKey(tag.ToLower()))
		{
			return m_handlers[tag.ToLower()];
		}
		else
		{
			return null;
		}
	}

	public bool ContainsTags(string input)
	{
		return m_tagRegex.Match(input).Success;
	}

	/// <summary>
	/// Example: with a "points" handler returning "42", "Score &lt;Points&gt;" becomes "Score 42",
	/// and tags without a handler stay as written. The handler runs once per match, while Replace
	/// swaps every copy spelled with the same casing.
	/// </summary>
	public string Parse(string input)
	{
		if (m_handlers == null) return input;
		if (input == null) return input;

		var output = input;

		var matches = m_tagRegex.Matches(input);
		foreach (Match match in matches)
		{
			if (match.Groups.Count <= 1) continue;
			string tag = match.Groups[1].Value;
			string lowTag = tag.ToLower();
			if (!m_handlers.ContainsKey(lowTag)) continue;

			string value = m_handlers[lowTag]();
			string tagToReplace = "<" + tag + ">";
			output = output.Replace(tagToReplace, value);
		}

		return output;
	}
}
