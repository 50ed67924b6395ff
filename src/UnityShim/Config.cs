/*
 * Keeps a process-wide table of string settings, loaded once from an ini-style file when the
 * single instance is built and written back out as key=value lines. Typed getters parse the stored
 * string on a hit and, on a miss, record the default, so a later WriteConfigFile saves it. Enum
 * values are stored in their integer form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityShim
{
	public class Config
	{
		public static readonly Config instance = new Config();
		private const string FILE_NAME = "/Application/config.ini";
		private Dictionary<string, string> m_lookup;
		private Config()
		{
			m_lookup = new Dictionary<string, string>();
			read_config_file();
		}
		public E GetValue<E>(string key, E defaultValue)
		{
			if(m_lookup.ContainsKey(key))
			{
				// The stored text must parse as an integer; for example "2" becomes the enum
				// member whose value is 2.
				return (E)Enum.ToObject(typeof(E), Convert.ToInt32(m_lookup[key]));
			}
			else
			{
				int intValue = Convert.ToInt32(defaultValue);
				set_value(key, intValue);
				return defaultValue;
			}
		}
		public string GetString(string key, string defaultValue)
		{
			if(m_lookup.ContainsKey(key))
			{
				return m_lookup[key];
			}
			else
			{
				m_lookup[key] = defaultValue;
				return defaultValue;
			}
		}
		public float GetFloat(string key, float defaultValue)
		{
			if(m_lookup.ContainsKey(key))
			{
				return Convert.ToSingle(m_lookup[key]);
			}
			else
			{
				m_lookup[key] = defaultValue.ToString();
				return defaultValue;
			}
		}
		public bool HasValue(string key)
		{
			return m_lookup.ContainsKey(key);
		}
		public void SetValue(string key, Enum val)
		{
			set_value(key, (int)Convert.ChangeType(val, typeof(int)));
		}
		private void set_value(string key, int val)
		{
			m_lookup[key] = val.ToString();
		}

		public void WriteConfigFile(string directory)
		{
			// Only FILE_NAME's file name is kept, so the file is written into the given directory.
			string fileName = Path.Combine(directory, Path.GetFileName(FILE_NAME));
		
			using(TextWriter writer = new StreamWriter(fileName))
			{
				foreach(KeyValuePair<string, string> kvp in m_lookup)
				{
					writer.WriteLine(string.Format("{0}={1}", kvp.Key, kvp.Value));
				}
			}
		}
		/// <summary>
		/// Takes the first word=value pair in a line, and the value ends at whitespace or '=', so
		/// "volume=3 # x" gives key volume and value 3.
		/// </summary>
		Regex m_configRegex = new Regex(@"(\w+)\=([^\s\=]+)");
		public void read_config_file()
		{
			// A missing file leaves the table empty; read errors are swallowed, and any pairs read
			// before the error are kept.
			if(File.Exists(FILE_NAME))
			{
				try
				{
					using(TextReader reader = new StreamReader(FILE_NAME))
					{
						string line;
						while((line = reader.ReadLine()) != null)
						{
							Match m = m_configRegex.Match(line);
							if(m.Success)
							{
								string key = m.Groups[1].Value;
								string value = m.Groups[2].Value;
								if(m_lookup.ContainsKey(key) == false)
								{
									m_lookup.Add(key, value);
								}
								else
								{
									// A repeated key keeps the last value read.
									m_lookup[key] = value;
								}
							}
						}
					}
				}
				catch(Exception)
				{
				}
			}
		}
	}
}
