/*
 * Keeps at most MAX_ENTRIES high-score entries sorted by ascending time, so lower times rank
 * higher and the last entry is the worst one kept. Add only accepts a time that IsWorthy lets onto
 * the table. When the table is full, Add drops the last entry, then appends the new one and sorts
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class HighScoreTable : Resource, IGameXml
{
	public SerializableList<HighScoreEntry> m_entries
	{
		get { return m_m_entries; }
		set { m_m_entries = value; }
	}

	public int count { get { return m_entries.Count; } }

	public HighScoreEntry this[int index]
	{
		get { return m_entries[index]; }
	}

	class EntrySorter : IComparer<HighScoreEntry>
	{
		int IComparer<HighScoreEntry>.Compare(HighScoreEntry a, HighScoreEntry b)
		{
			// The sort is ascending by time, and equal times compare as 0.
			if (a.time < b.time)
				return -1;
			else if (a.time > b.time)
				return 1;
			return 0;
		}
	}
	static EntrySorter s_sorter = new EntrySorter();


	public const int MAX_ENTRIES = 20;

	public bool Add(string playerName,
				    float time,
				    bool isPlayers)
	{
		bool result = false;
		if (IsWorthy(time))
		{
			if (m_entries.Count >= MAX_ENTRIES)
			{
				// Dropping the worst entry first keeps the count at 20. For example, in a full
				// table whose last time is 90, adding 80 removes 90, appends 80 and sorts.
				m_entries.RemoveAt(m_entries.Count - 1);
			}

			HighScoreEntry newEntry = new HighScoreEntry(playerName,
															 time);
			newEntry.isPlayers = isPlayers;

			m_entries.Add(newEntry);
			m_entries.Sort(s_sorter);
			result = true;
		}

		return result;
	}

	public void RemoveAt(int index)
	{
		m_entries.RemoveAt(index);
	}

	public bool IsWorthy(float time)
	{
		if (m_entries.Count < MAX_ENTRIES)
		{
			return true;
		}

		// A time equal to the current worst does not qualify, because the comparison is strict.
		if (time < m_entries[m_entries.Count - 1].time)
		{
			return true;
		}

		return false;
	}

	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);
		m_entries = reader.ParseIGameXml<SerializableList<HighScoreEntry>>("m_entries");
	}

	SerializableList<HighScoreEntry> m_m_entries = new SerializableList<HighScoreEntry>();
}
