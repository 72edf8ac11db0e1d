using System;
using System.Diagnostics;

namespace WellaZa
{
	internal static class Scheduler
	{
		public const string TaskName = "OblaFen";

		/// <summary>Registers (or overwrites) the task that runs the bridge every <paramref name="minutes"/> minutes.
		/// Returns the schtasks.exe exit code.</summary>
		public static int Register(int minutes)
		{
			// The executable path is wrapped in backslash-escaped quotes so it survives inside the
			// quoted /TR argument even if it contains spaces.
			string cmd = "\\\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\\\" /pull";
			string output;
			return Run("schtasks.exe",
				"/Create /SC MINUTE /MO " + minutes + " /TN \"" + TaskName + "\" /TR \"" + cmd + "\" /F /RL LIMITED", out output);
		}

		/// <summary>Deletes the task.</summary>
		public static int Unregister()
		{
			string output;
			return Run("schtasks.exe", "/Delete /TN \"" + TaskName + "\" /F", out output);
		}

		public static bool Exists()
		{
			string output;
			return Run("schtasks.exe", "/Query /TN \"" + TaskName + "\"", out output) == 0;
		}

		/// <summary>The command line of the task (from /query /xml) or null if the task does not exist.</summary>
		public static string CurrentCommand()
		{
			try
			{
				string xml;
				if (Run("schtasks.exe", "/Query /TN \"" + TaskName + "\" /XML", out xml) != 0) return null;
				var m = System.Text.RegularExpressions.Regex.Match(xml, "<Command>(.*?)</Command>", System.Text.RegularExpressions.RegexOptions.Singleline);
				// Non-greedy and Singleline, so only the first Command element is taken even if it
				// spans lines. Surrounding quotes are stripped so the result can be compared to a
				// bare path.
				return m.Success ? m.Groups[1].Value.Trim().Trim('"') : null;
			}
			catch { return null; }
		}

		/// <summary>The account the task runs as (from /query /xml) together with its logon type. A SID is
		/// translated to an account name where possible.</summary>
		public static string Principal(out string logonType)
		{
			logonType = "";
			try
			{
				string xml;
				if (Run("schtasks.exe", "/Query /TN \"" + TaskName + "\" /XML", out xml) != 0) return "";
				var lt = System.Text.RegularExpressions.Regex.Match(xml, "<LogonType>(.*?)</LogonType>", System.Text.RegularExpressions.RegexOptions.Singleline);
				logonType = lt.Success ? lt.Groups[1].Value.Trim() : "";
				var m = System.Text.RegularExpressions.Regex.Match(xml, "<UserId>(.*?)</UserId>", System.Text.RegularExpressions.RegexOptions.Singleline);
				if (!m.Success) return "";
				string sid = m.Groups[1].Value.Trim();
				// Only values starting with "S-1-" are treated as SIDs; anything else is returned
				// unchanged.
				if (!sid.StartsWith("S-1-")) return sid; // already an account name, not a SID
				try { return new System.Security.Principal.SecurityIdentifier(sid)
					.Translate(typeof(System.Security.Principal.NTAccount)).Value; } // SYSTEM: S-1-5-18 → NT AUTHORITY\SYSTEM
				catch { } // SID without a translatable account – the bare SID is the best that remains
				return sid;
			}
			catch { return ""; }
		}

		/// <summary>Human-readable dump of the task (/query /V /FO LIST) or null if the task does not exist.</summary>
		public static string Describe()
		{
			try
			{
				string output;
				return Run("schtasks.exe", "/Query /TN \"" + TaskName + "\" /V /FO LIST", out output) == 0 ? output : null;
			}
			catch { return null; }
		}

		/// <summary>
		/// Stdout is read fully before stderr. If stderr output were large enough to fill its pipe
		/// while stdout is still open, this could block.
		/// </summary>
		private static int Run(string exe, string args, out string output)
		{
			var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var p = Process.Start(psi))
			{
				output = p.StandardOutput.ReadToEnd();
				p.StandardError.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}
	}
}
