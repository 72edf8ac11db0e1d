using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WellaZa
{
	/// <summary>One workstation ⇔ Subject pairing. One line in pairings.txt:
	/// SubjectId {TAB} SubjectName {TAB} OmegaFirm {TAB} OutDir {TAB} EveryMinutes {TAB} Issued {TAB} Received {TAB} AutoImportBat
	/// {TAB} OmegaFirmId {TAB} OmegaUser {TAB} AutoImport {TAB} Mode {TAB} OmegaDbPath</summary>
	internal class Pairing
	{
		public string SubjectId;
		public string SubjectName;
		public string OmegaFirm;
		public string OutDir;
		public int EveryMinutes;
		public bool Issued;
		public bool Received;
		public string AutoImportBat = ""; // per-pairing override; empty = use the global setting
		public string OmegaFirmId = "";   // Omega firm row id in Omega.mdb
		public string OmegaUser = "";     // optional Omega username

		/// <summary>Import the converted invoices automatically.</summary>
		public bool AutoImport;

		/// <summary>What this pairing carries to Omega: <c>invoices</c> or <c>journal</c>.</summary>
		public string Mode = ModeInvoices;

		public const string ModeInvoices = "invoices";
		public const string ModeJournal = "journal";

		/// <summary>Database (.mdb) of the selected Omega firm, read from the firm table in Omega.mdb.</summary>
		public string OmegaDbPath = "";

		public bool IsJournal { get { return Mode == ModeJournal; } }

		/// <summary>
		/// Field order here is the on-disk column order; FromLine reads the same positions, so a
		/// new field must be appended at the end, never inserted.
		/// </summary>
		public string ToLine()
		{
			return string.Join("\t", new string[] { SubjectId, SubjectName, OmegaFirm, OutDir,
				EveryMinutes.ToString(), Issued ? "1" : "0", Received ? "1" : "0", AutoImportBat ?? "", OmegaFirmId ?? "", OmegaUser ?? "",
				AutoImport ? "1" : "0", Mode ?? ModeInvoices, OmegaDbPath ?? "" });
		}

		/// <summary>
		/// Returns null for lines with fewer than 7 columns, and those lines are dropped by
		/// LoadAll. Columns 8 to 13 are optional so shorter lines from older files still load, with
		/// empty or default values.
		/// </summary>
		public static Pairing FromLine(string l)
		{
			var p = l.Split('\t');
			if (p.Length < 7) return null;
			var q = new Pairing { SubjectId = p[0], SubjectName = p[1], OmegaFirm = p[2], OutDir = p[3] };
			// A non-numeric interval leaves EveryMinutes at 0 rather than failing the whole line.
			int.TryParse(p[4], out q.EveryMinutes);
			q.Issued = p[5] == "1";
			q.Received = p[6] == "1";
			q.AutoImportBat = p.Length > 7 ? p[7] : "";
			q.OmegaFirmId = p.Length > 8 ? p[8] : "";
			q.OmegaUser = p.Length > 9 ? p[9] : "";
			q.AutoImport = p.Length > 10 && p[10] == "1";
			// Any value other than "journal", including a typo or an empty column, falls back to
			// invoices.
			q.Mode = p.Length > 11 && p[11] == ModeJournal ? ModeJournal : ModeInvoices;
			q.OmegaDbPath = p.Length > 12 ? p[12].Trim() : "";
			return q;
		}

		/// <summary>Count of TXT exchange files in the output directory that have no import log yet.</summary>
		public int Pending()
		{
			try
			{
				if (string.IsNullOrEmpty(OutDir) || !Directory.Exists(OutDir)) return 0;
				int n = 0;
				// The extension is re-checked because a "*.txt" pattern in Directory.GetFiles also
				// matches longer extensions such as ".txtx". A file counts as pending until a
				// same-named .LOG file exists beside it.
				foreach (var f in Directory.GetFiles(OutDir, "elnoza_*.txt", SearchOption.TopDirectoryOnly))
					if (Path.GetExtension(f).Equals(".txt", StringComparison.OrdinalIgnoreCase)
						&& !File.Exists(Path.ChangeExtension(f, ".LOG"))) n++;
				return n;
			}
			catch { return 0; }
		}

		public static List<Pairing> LoadAll()
		{
			var list = new List<Pairing>();
			if (File.Exists(Paths.PairingsFile))
				foreach (var l in File.ReadAllLines(Paths.PairingsFile))
				{
					var p = FromLine(l);
					if (p != null) list.Add(p);
				}
			return list;
		}

		/// <summary>Resolve the Omega database of each pairing that has a firm id but no database path,
		/// from the table of firms in Omega.mdb. Return value = number of newly filled pairings.</summary>
		public static int FillMissingDbPaths(List<Pairing> pairings, string omegaDir, out string error)
		{
			error = "";
			var missing = new List<Pairing>();
			foreach (var p in pairings)
				if (string.IsNullOrEmpty(p.OmegaDbPath) && !string.IsNullOrEmpty(p.OmegaFirmId)) missing.Add(p);
			// ListFirms is only consulted when some pairing actually needs it and an Omega
			// directory is known.
			if (missing.Count == 0 || string.IsNullOrEmpty(omegaDir)) return 0;
			var firms = OmegaInstall.ListFirms(omegaDir, out error);
			int filled = 0;
			foreach (var p in missing)
			{
				// A firm with an empty database path is not a match, so the pairing stays
				// unresolved instead of being filled with "".
				var match = firms.Find(f => f.Id == p.OmegaFirmId && f.DbPath.Length > 0);
				if (match == null) continue;
				p.OmegaDbPath = match.DbPath;
				filled++;
			}
			return filled;
		}

		public static void SaveAll(List<Pairing> list)
		{
			var sb = new StringBuilder();
			foreach (var p in list) sb.AppendLine(p.ToLine());
			// The whole file is rewritten from the list, so lines that FromLine rejected are lost
			// on save.
			File.WriteAllText(Paths.PairingsFile, sb.ToString(), Encoding.UTF8);
		}
	}
}
