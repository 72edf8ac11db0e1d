using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WellaZa
{
	internal static class Program
	{
		// Win32 export GetOEMCP – the OEM codepage of the system – so the error output of the powershell engine
		// is read in the correct codepage, not the ANSI codepage (Encoding.Default), which mangles diacritics.
		[DllImport("kernel32.dll")] private static extern uint GetOEMCP();

		[STAThread]
		private static int Main(string[] args)
		{
			// Runs before any mode, so /selftest, /pull and /import always see the current engine.
			Paths.EnsureEngine();

			if (args.Length > 0 && args[0].Equals("/selftest", StringComparison.OrdinalIgnoreCase))
			{
				var sb = new StringBuilder();
				sb.AppendLine("Home=" + Paths.Home);
				sb.AppendLine("Bridge extracted=" + File.Exists(Paths.Bridge));
				sb.AppendLine("Module extracted=" + File.Exists(Path.Combine(Paths.Home, "KrosOmegaTxt.psm1")));
				sb.AppendLine("HasKey=" + Vault.HasKey());
				sb.AppendLine("HasTokens=" + File.Exists(Paths.TokenFile));
				sb.AppendLine("Pairings=" + Pairing.LoadAll().Count);
				sb.AppendLine("TaskExists=" + Scheduler.Exists());
				sb.AppendLine("Logo=" + (System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico") != null));
				sb.AppendLine("OmegaDir=" + OmegaInstall.FindDir(null));
				sb.AppendLine("OmegaRunning=" + OmegaInstall.IsRunning());
				sb.AppendLine("selftest OK");
				File.WriteAllText(Path.Combine(Paths.Home, "selftest.txt"), sb.ToString());
				return 0;
			}

			if (args.Length > 0 && args[0].Equals("/pull", StringComparison.OrdinalIgnoreCase))
			{
				// Resolves missing database paths first, so the engine reads an up-to-date
				// config.psd1.
				CompletePairings();
				// Only an exact "/force" as the second argument forces the run, because this
				// comparison is case-sensitive.
				return RunBridgeOnce(args.Length > 1 && args[1] == "/force");
			}

			if (args.Length > 0 && args[0].Equals("/import", StringComparison.OrdinalIgnoreCase))
			{
				CompletePairings();
				return RunBridgeOnce(false, importOnly: true);
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Brand.Init();
			Application.Run(new MainForm());
			return 0;
		}

		/// <summary>Resolves, even without the GUI, the database of each firm in pairings.txt and, if anything
		/// changes, rewrites it together with config.psd1 – for both the scheduled and the manual run.</summary>
		private static void CompletePairings()
		{
			try
			{
				var settings = Settings.Load();
				string dir = OmegaInstall.FindDir(Setting(settings, "OmegaDir", ""));
				// Without a known Omega directory nothing is resolved and nothing is logged.
				if (dir == null) return;
				var pairings = Pairing.LoadAll();
				string err;
				int filled = Pairing.FillMissingDbPaths(pairings, dir, out err);
				var unresolved = new List<string>();
				foreach (var p in pairings)
					if (string.IsNullOrEmpty(p.OmegaDbPath) && !string.IsNullOrEmpty(p.OmegaFirmId))
						unresolved.Add(p.OmegaFirm + " (id " + p.OmegaFirmId + ")");
				// A ListFirms error takes priority, so the unresolved-firm note is logged only
				// when the firm list loaded.
				if (err.Length > 0) Note("doplnenie databázy firmy do párovaní: " + err);
				else if (unresolved.Count > 0)
					Note("firma " + string.Join(", ", unresolved.ToArray()) + " nie je v Omega.mdb (" + dir
						+ ") – pridajte párovanie znova a vyberte firmu zo zoznamu; dovtedy jej import čaká na zatvorenie každej Omegy");
				// Files are rewritten only when at least one pairing changed; otherwise
				// pairings.txt and config.psd1 stay as they were.
				if (filled == 0) return;
				Pairing.SaveAll(pairings);
				var tokens = Vault.LoadTokens();
				ConfigWriter.Write(Setting(settings, "Api", "https://api.elnoza.example"), Setting(settings, "Prefix", "/api/connector/omega/v1"),
					Setting(settings, "Mode", "oauth"), tokens != null ? Json.Str(tokens, "token_endpoint") : "", OAuth.ClientId,
					dir, Setting(settings, "AutoImportPrepocty", "1") != "0", Setting(settings, "AutoImportWhileOpen", "0") == "1", pairings);
				Note("doplnená databáza firmy z Omega.mdb do " + filled + " párovaní (uložené staršou verziou); import čaká už len na zatvorenie danej firmy");
			}
			catch (Exception ex) { Note("doplnenie databázy firmy do párovaní zlyhalo: " + ex.Message); }
		}

		private static string Setting(Dictionary<string, string> settings, string key, string def)
		{
			string v;
			// A key that is present but blank counts as missing and yields the default.
			return settings.TryGetValue(key, out v) && v.Trim().Length > 0 ? v.Trim() : def;
		}

		/// <summary>One line of the autonomous activity into the day's gui log.</summary>
		private static void Note(string text)
		{
			// Logging failures are swallowed so that a log problem never aborts a scheduled run.
			try { File.AppendAllText(Path.Combine(Paths.LogDir, "gui_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  INFO   " + text + Environment.NewLine, Encoding.UTF8); }
			catch { }
		}

		/// <summary>The OEM encoding of the system; fallback to the OEM codepage of the current culture.</summary>
		private static Encoding OemEncoding()
		{
			// GetOEMCP returns a uint, and unchecked keeps the cast from throwing.
			try { return Encoding.GetEncoding(unchecked((int)GetOEMCP())); }
			catch { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
		}

		public static int RunBridgeOnce(bool force, bool importOnly = false)
		{
			var psi = new ProcessStartInfo("powershell.exe",
				"-NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + Paths.Bridge + "\"" + (force ? " -Force" : "") + (importOnly ? " -ImportOnly" : ""))
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Paths.Home
			};
			// The scheduled task may run with an empty PSModulePath, so even the built-in Microsoft.Powershell.*
			// modules would not be visible. Assign a usable module path explicitly.
			string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			string programFiles = Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			psi.EnvironmentVariables["PSModulePath"] = string.Join(";",
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"WindowsPowerShell\Modules"),
				Path.Combine(programFiles, @"WindowsPowerShell\Modules"),
				Path.Combine(winDir, @"System32\WindowsPowerShell\v1.0\Modules"));
			// Only the engine's error output is captured for the log, read in the OEM codepage.
			psi.RedirectStandardError = true;
			psi.StandardErrorEncoding = OemEncoding();
			using (var proc = Process.Start(psi))
			{
				// The read starts before WaitForExit. A synchronous read after the wait could
				// block forever once the engine fills the stderr pipe.
				var stderrTask = proc.StandardError.ReadToEndAsync(); // read concurrently – a full pipe would deadlock the engine
				proc.WaitForExit();
				string stderr = stderrTask.Result.Trim();
				if (proc.ExitCode != 0)
					Note("engine skončil s kódom " + proc.ExitCode + (stderr.Length > 0
						? ": " + (stderr.Length > 4000 ? stderr.Substring(0, 4000) : stderr)
						: " bez chybového výstupu (podrobnosti v bridge_*.log)"));
				return proc.ExitCode;
			}
		}
	}
}
