using System;
using System.IO;

namespace WellaZa
{
	internal static class Paths
	{
		/// <summary>%APPDATA%\WellaZa</summary>
		public static string Home
		{
			get
			{
				// Each access creates Home, state and logs if missing, so every path below can be
				// written without checking for the directory first.
				string h = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WellaZa");
				foreach (string sub in new[] { "", "state", "logs" })
				{
					string d = Path.Combine(h, sub);
					if (!Directory.Exists(d)) Directory.CreateDirectory(d);
				}
				return h;
			}
		}

		public static string KeyFile { get { return Path.Combine(Home, "state", "key.dat"); } }
		public static string TokenFile { get { return Path.Combine(Home, "state", "tokens.dat"); } }
		public static string SettingsFile { get { return Path.Combine(Home, "settings.txt"); } }   // plain key=value
		public static string PairingsFile { get { return Path.Combine(Home, "pairings.txt"); } }   // one workstation ⇔ Subject pairing per line
		public static string Bridge { get { return Path.Combine(Home, "WellaZa-Bridge.ps1"); } }
		public static string Config { get { return Path.Combine(Home, "config.psd1"); } }
		public static string LogDir { get { return Path.Combine(Home, "logs"); } }

		/// <summary>The PowerShell engine (bridge + Kros module) is embedded as a resource and extracted to
		/// the home directory for each run.</summary>
		public static void EnsureEngine()
		{
			Extract("bridge.ps1", Bridge);
			Extract("kros.psm1", Path.Combine(Home, "KrosOmegaTxt.psm1"));
		}

		/// <summary>
		/// Does nothing when the resource is absent. The written file always starts with a UTF-8
		/// BOM, which is added if the resource lacks one.
		/// </summary>
		private static void Extract(string resId, string dest)
		{
			using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resId))
			{
				if (s == null) return; // no engine baked in
				var raw = new MemoryStream();
				s.CopyTo(raw);
				var body = raw.ToArray();
				byte[] content;
				if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF)
					content = body; // powershell.exe reads a script without BOM as the legacy default (OEM) codepage, not UTF-8
				else { content = new byte[body.Length + 3]; content[0] = 0xEF; content[1] = 0xBB; content[2] = 0xBF; Buffer.BlockCopy(body, 0, content, 3, body.Length); }
				// byte-level compare: skip the write when the file is already up to date
				if (File.Exists(dest))
				{
					// Leaves an unchanged file untouched, so an unchanged engine never causes a
					// write on any start, including scheduled runs.
					byte[] cur = File.ReadAllBytes(dest);
					bool equal = cur.Length == content.Length;
					for (int i = 0; equal && i < cur.Length; i++) if (cur[i] != content[i]) equal = false;
					if (equal) return;
				}
				File.WriteAllBytes(dest, content);
			}
		}
	}
}
