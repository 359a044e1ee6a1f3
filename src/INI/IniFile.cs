using System;
using System.Collections;
using System.IO;

namespace INI
{
	/// <summary>
	/// Reads and writes a plain INI file of [section] and key=value lines.
	/// Section and key names are compared without case, as in Windows profile files.
	/// </summary>
	public class IniFile
	{
		private string path;

		public IniFile(string path)
		{
			this.path = path;
		}

		public string ReadValue(string section, string key, string def)
		{
			return ReadValue(path, section, key, def);
		}

		public void WriteValue(string section, string key, string value)
		{
			WriteValue(path, section, key, value);
		}

		/// <summary>
		/// Returns the value of the key, or def when the file, section or key is missing
		/// </summary>
		public static string ReadValue(string path, string section, string key, string def)
		{
			if (!File.Exists(path))
			{
				return def;
			}
			ArrayList lines = readLines(path);
			int start = findSection(lines, section);
			if (start < 0)
			{
				return def;
			}
			int i = findKey(lines, start, key);
			if (i < 0)
			{
				return def;
			}
			string line = (string) lines[i];
			return line.Substring(line.IndexOf('=') + 1).Trim();
		}

		/// <summary>
		/// Sets the key to value, creating the file or section when missing
		/// and keeping every other line
		/// </summary>
		public static void WriteValue(string path, string section, string key, string value)
		{
			ArrayList lines = File.Exists(path) ? readLines(path) : new ArrayList();
			string entry = key + "=" + value;
			int start = findSection(lines, section);
			if (start < 0)
			{
				lines.Add("[" + section + "]");
				lines.Add(entry);
			}
			else
			{
				int i = findKey(lines, start, key);
				if (i >= 0)
				{
					lines[i] = entry;
				}
				else
				{
					// after the last non-blank line of the section
					int end = start + 1;
					for (i = start + 1; i < lines.Count && !isSection((string) lines[i]); i++)
					{
						if (((string) lines[i]).Trim().Length > 0)
						{
							end = i + 1;
						}
					}
					lines.Insert(end, entry);
				}
			}
			StreamWriter w = new StreamWriter(path, false);
			try
			{
				foreach (string line in lines)
				{
					w.WriteLine(line);
				}
			}
			finally
			{
				w.Close();
			}
		}

		private static ArrayList readLines(string path)
		{
			ArrayList lines = new ArrayList();
			StreamReader r = File.OpenText(path);
			try
			{
				string line;
				while ((line = r.ReadLine()) != null)
				{
					lines.Add(line);
				}
			}
			finally
			{
				r.Close();
			}
			return lines;
		}

		private static bool isSection(string line)
		{
			line = line.Trim();
			return line.StartsWith("[") && line.EndsWith("]");
		}

		// returns the index of the section's header line, or -1
		private static int findSection(ArrayList lines, string section)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				string line = ((string) lines[i]).Trim();
				if (isSection(line) &&
					string.Compare(line.Substring(1, line.Length - 2).Trim(), section, true) == 0)
				{
					return i;
				}
			}
			return -1;
		}

		// returns the index of the key's line in the section starting at start, or -1
		private static int findKey(ArrayList lines, int start, string key)
		{
			for (int i = start + 1; i < lines.Count && !isSection((string) lines[i]); i++)
			{
				string line = (string) lines[i];
				int pos = line.IndexOf('=');
				if (pos > 0 && string.Compare(line.Substring(0, pos).Trim(), key, true) == 0)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
