/*
 * Keeps translations keyed by lowercase English text, loaded once from a tab-separated file when
 * the singleton is first used. GetString returns the row for the current language, or the English
 * itself. RetireString counts references down and flags an entry at zero. WriteStringTable saves
 * referenced rows in the format read_string_table parses and drops loaded rows that are
 * unreferenced.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SceIo = Sce.PlayStation.Core.IO;

using UnityShim;

public class StringTable
{
    private const string STRING_FILE = "stringtable.txt";

    /// <summary>
    /// One row of the table: one string per Language, indexed by the enum's numeric value, plus a
    /// reference count. Flags record whether the row came from or was written to the file, and
    /// whether it was retired.
    /// </summary>
    private class Entry
    {
        public Entry()
        {
            referenceCount = 0;
            strings = new string[Enum.GetValues(typeof(TheResourceManager.Language)).Length];
        }

        public Entry(string[] strings, bool fromFile)
        {
            // With five languages, an array of any other length is rejected.
            if (strings.Length != Enum.GetValues(typeof(TheResourceManager.Language)).Length)
                throw new InvalidOperationException("Attempt to preload the string table with the wrong number of strings");

            referenceCount = 0;
            this.strings = strings;
            this.fromFile = fromFile;
        }

        public string this[TheResourceManager.Language language]
        {
            get { return strings[(int)language]; }
        }

        public int      referenceCount;
        public string[] strings;
        public bool     fromFile;
        public bool     retired;
    }

#region public interface
    public static readonly StringTable instance = new StringTable();

    public static event EventHandler StringAdded;
    public static event EventHandler StringRemoved;

    public string GetString(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return string.Empty;
        }

        string localised;
        // Keys are lowercased with the current culture, so lookups ignore case; "Play" and "PLAY"
        // find the same row.
        string key = english.ToLower();

        if (m_table.ContainsKey(key))
        {
            localised = m_table[key][TheResourceManager.instance.language];
        }
        else
        {
            localised = english;
        }

        return localised;
    }
    
    public void AddString(string english)
    {
    }

    public void RetireString(string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return;
        }

        string key = english.ToLower();

        Entry entry;
        if (!m_table.TryGetValue(key, out entry))
        {
            return;
        }

        // A count already at zero is left alone, so it never goes negative and StringRemoved is
        // not raised twice.
        if (entry.referenceCount <= 0)
        {
            return;
        }

        if (--entry.referenceCount <= 0)
        {
            if(StringRemoved != null)
                StringRemoved(this, EventArgs.Empty);
            // Retired entries stay in the table, and GetString still finds them.
            entry.retired = true;
        }
    }

    public void WriteStringTable(string filePath)
    {
        string output = Path.Combine(filePath, STRING_FILE);

        // Forces a collection before the counts are read. Finalized LocalisedString values retire
        // their text, but GC.Collect does not itself wait for finalizers to run.
        GC.Collect();

        // remove entries, not the nicest way to do things...
        List<string> removeList = new List<string>();

        using (TextWriter writer = new StreamWriter(output))
        {
            foreach (var kvPair in m_table)
            {
                // Referenced rows are written as EN, FR, IT, DE and ES columns, the order
                // read_string_table expects.
                if (kvPair.Value.referenceCount > 0)
                {
                    writer.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}",
                        kvPair.Value[TheResourceManager.Language.EN],
                        kvPair.Value[TheResourceManager.Language.FR],
                        kvPair.Value[TheResourceManager.Language.IT],
                        kvPair.Value[TheResourceManager.Language.DE],
                        kvPair.Value[TheResourceManager.Language.ES]));

                    // Marking the row as coming from the file lets a later write drop it once its
                    // count falls to zero.
                    kvPair.Value.fromFile = true;
                }
                else if (kvPair.Value.fromFile)
                {
                    // Only rows that were loaded from, or already written to, the file are
                    // dropped; unreferenced rows added at run time are kept but not written.
                    Debug.LogWarning(string.Format("Removing unreferenced string '{0}' from the string table", kvPair.Value[TheResourceManager.Language.EN]));

                    removeList.Add(kvPair.Key);
                }
            }
        }

        // remove entries,
        foreach (string key in removeList)
        {
            // Removal waits until enumeration of m_table has finished, because changing a
            // dictionary during foreach throws.
            m_table.Remove(key);
        }
    }
#endregion

#region Private metadata
    /// <summary>
    /// Runs once, from the static instance initializer, and loads the file at once.
    /// </summary>
    private StringTable()
    {
        m_table = new Dictionary<string, Entry>();
        read_string_table();
    }

    private Dictionary<string, Entry> m_table;
    /// <summary>
    /// Matches exactly five non-empty tab-separated fields; a line with an empty field or a sixth
    /// column fails and is logged.
    /// </summary>
    private System.Text.RegularExpressions.Regex m_fileRegex = new System.Text.RegularExpressions.Regex("^([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)\t([^\t]+)$");

    private void add_string(string english)
    {
        // prefill our translations with the english text, tagged by language
        string[] localised = new string[Enum.GetValues(typeof(TheResourceManager.Language)).Length];

        foreach (TheResourceManager.Language value in Enum.GetValues(typeof(TheResourceManager.Language)))
        {
            // Each language is prefilled with a tagged copy, e.g. "Play" gives "FR: Play" and "DE:
            // Play"; English is then set untagged.
            localised[(int)value] = value.ToString() + ": " + english;
        }

        localised[(int)TheResourceManager.Language.EN] = english;


        string key = english.ToLower();

        // Dictionary.Add throws if the lowercase key is already present.
        m_table.Add(key, new Entry(localised, false));

        Entry entry = m_table[key];

        // The new entry's count goes from zero to one, so StringAdded fires on every successful
        // call.
        if (entry.referenceCount++ == 0)
        {
            // notify observers that we've added a string for the first time
            if (StringAdded != null)
                StringAdded(this, EventArgs.Empty);
        }
    }

    private void read_string_table()
    {
        string inputPath = Path.Combine(TheResourceManager.resourcesPath, STRING_FILE);

        try
        {
            using (TextReader reader = new StreamReader(inputPath))
            {
                // The table is cleared only once the file has opened; if opening fails, the
                // exception is logged and the table keeps its entries.
                m_table.Clear();

                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    System.Text.RegularExpressions.Match match = m_fileRegex.Match(line);

                    if (match.Success)
                    {
                        string[] localised = new string[Enum.GetValues(typeof(TheResourceManager.Language)).Length];

                        int destination;
                        for (destination = 0; destination < localised.Length; ++destination)
                        {
                            // Group 1 is the first column, so column n goes to language index n-1,
                            // matching the enum order EN, FR, IT, DE, ES.
                            localised[destination] = match.Groups[1 + destination].Value;
                        }

                        // The English column is the key; a duplicate is skipped with a warning, so
                        // the first row stays and the rest of the file is still read.
                        string key = localised[(int)TheResourceManager.Language.EN].ToLower();

                        if (m_table.ContainsKey(key))
                        {
                            Debug.LogWarning(string.Format("StringTable: Duplicate English text in line '{0}'", line));
                        }
                        else
                        {
                            m_table.Add(key, new Entry(localised, true));
                        }
                    }
                    else
                    {
                        Debug.LogWarning(string.Format("StringTable: Unable to parse line '{0}'", line));
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning(string.Format("StringTable: Unable to read '{0}': {1}", inputPath, exception.Message));
        }
    }
#endregion
}
