/*
 * Reads and writes settings.txt as key=value lines; Load builds a case-insensitive dictionary and
 * Save rewrites the whole file from one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WellaZa
{
	internal static class Settings
	{
		public static Dictionary<string, string> Load()
		{
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (File.Exists(Paths.SettingsFile))
				foreach (var l in File.ReadAllLines(Paths.SettingsFile))
				{
					int i = l.IndexOf('=');
					// Splits at the first '=', so a value may itself hold '='; lines without a key
					// are skipped and a repeated key keeps its last value.
					if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
				}
			return d;
		}

		public static void Save(Dictionary<string, string> d)
		{
			var sb = new StringBuilder();
			// Comments or malformed lines read by Load are not kept.
			foreach (var kv in d) sb.AppendLine(kv.Key + "=" + kv.Value);
			File.WriteAllText(Paths.SettingsFile, sb.ToString(), Encoding.UTF8);
		}
	}
}
