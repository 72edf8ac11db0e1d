/*
 * Locates an Omega installation, reads its connected firms and each firm's users from Access
 * databases over OLE DB, and checks a user by running Intro.exe with a generated autoimport
 * configuration and reading what it appends to AkciaOmega.log. Database reads try the providers in
 * Providers order and return from the first one that opens and queries; an exception only moves on
 * to the next provider. Failures come back as an empty list plus error text, not as exceptions.
 * VerifyUser first tries the machine-wide import mutex without waiting and asks ImportBlockedBy
 * whether anything is in the way. It then starts Intro.exe and polls the log until a decisive
 * marker, the process end or the timeout.
 */
using System;
using System.Data.OleDb;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace WellaZa
{
    /// <summary>Nájdená firma z Omega.mdb (T002_PripojeneFirmy).</summary>
    class OmegaFirm
    {
        /// <summary>
        /// Firm identifier from Omega.mdb. ListFirms drops rows where it is empty, and VerifyUser
        /// writes it as FIRMA in the probe configuration.
        /// </summary>
        public string Id;
        public string Name;
        public int Year;
        /// <summary>
        /// Only the last segment of the stored folder, for display; the full folder goes into
        /// DbPath.
        /// </summary>
        public string Folder;

        public override string ToString()
        {
            return Name + " (" + Year + ") – " + Folder;
        }

        /// <summary>
        /// Full path of the firm's database file, or empty when Omega.mdb gave no folder or file
        /// name. An .mdf extension marks an SQL firm.
        /// </summary>
        public string DbPath = "";
    }

    /// <summary>Používateľ Omega firmy (T004_Uzivatelia, iba tí s vyplneným e-mailom KROS účtu).</summary>
    class OmegaUser
    {
        /// <summary>
        /// Holds the value of the mail column of T004_Uzivatelia, not a separate login field.
        /// </summary>
        public string Login;
        public bool IsAdmin;

        public override string ToString()
        {
            return Login;
        }
    }

    /// <summary>Výsledok overenia používateľa Omega (OmegaInstall.VerifyUser).</summary>
    class OmegaProbeResult
    {
        public OmegaProbeStatus Status;
        public string Message;

        public OmegaProbeResult(OmegaProbeStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        /// <summary>
        /// Shortcut for a result with Error status.
        /// </summary>
        public static OmegaProbeResult Fail(string message)
        {
            return new OmegaProbeResult(OmegaProbeStatus.Error, message);
        }
    }

    /// <summary>Práca s inštaláciou Omegy: nájdenie priečinka, zoznam firiem z Omega.mdb,
    /// zoznam používateľov firmy a overenie používateľa skúšobným autoimportom.</summary>
    static class OmegaInstall
    {
        public const string DefaultUser = "Správca";

        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Global\ makes the mutex machine-wide, across login sessions rather than only the current
        /// one.
        /// </summary>
        const string ImportMutexName = @"Global\WellaZaImport";

        /// <summary>Firma je v SQL databáze (inak MS Access .mdb).</summary>
        public static bool IsSqlDatabase(string dbPath)
        {
            try
            {
                // Only the extension decides, and ".MDF" counts too. A path that makes
                // GetExtension throw yields false.
                return !string.IsNullOrEmpty(dbPath)
                    && Path.GetExtension(dbPath).Equals(".mdf", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // poradie, v akom sa skúšajú OLE DB provideri (Jet, potom novšie ACE)
        static readonly string[] Providers = { "Microsoft.Jet.OLEDB.4.0", "Microsoft.ACE.OLEDB.12.0", "Microsoft.ACE.OLEDB.16.0" };
        /// <summary>
        /// Code page 1250 is used both to write the probe import file and to decode the text
        /// appended to the log.
        /// </summary>
        static readonly Encoding Cp1250 = Encoding.GetEncoding(1250);

        static string Conn(string provider, string dbPath)
        {
            // Mode=Read opens the database read-only.
            return "Provider=" + provider + ";Data Source=" + dbPath + ";Mode=Read;Persist Security Info=False;OLE DB Services=-4;";
        }

        /// <summary>Priečinok inštalácie OMEGY: zvolený override, potom z registra,
        /// napokon C:\Omega. Null = nenašla sa.</summary>
        public static string FindDir(string overrideDir)
        {
            try
            {
                // The override counts only if Intro.exe is in it; otherwise the search goes on.
                // Each stage has its own try, so a failure falls through to the next stage.
                if (!string.IsNullOrEmpty(overrideDir) && HasIntro(overrideDir))
                    return Norm(overrideDir);
            }
            catch
            {
            }
            // Both registry views are searched, 32-bit first, and the first matching entry with
            // Intro.exe wins.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var un = hive.OpenSubKey(UninstallKey))
                    {
                        // continue inside the using blocks still disposes the keys before the next
                        // view.
                        if (un == null) continue;
                        foreach (var name in un.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sub = un.OpenSubKey(name))
                                {
                                    if (sub == null) continue;
                                    var display = Convert.ToString(sub.GetValue("DisplayName"), CultureInfo.InvariantCulture) ?? "";
                                    // Only entries whose DisplayName starts with OMEGA, in any
                                    // case, are considered.
                                    if (!display.StartsWith("OMEGA", StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    // Surrounding whitespace and quotes are removed before the
                                    // location is checked for Intro.exe.
                                    var p = (Convert.ToString(sub.GetValue("InstallLocation"), CultureInfo.InvariantCulture) ?? "").Trim().Trim('"');
                                    if (p.Length > 0 && HasIntro(p)) return Norm(p);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            try
            {
                // Last resort, returned literally because it needs no normalizing.
                if (HasIntro(@"C:\Omega")) return @"C:\Omega";
            }
            catch
            {
            }
            return null;
        }

        static bool HasIntro(string dir)
        {
            // A directory counts as an installation only if Intro.exe lies directly in it.
            return File.Exists(Path.Combine(dir.Trim(), "Intro.exe"));
        }

        static string Norm(string dir)
        {
            // Trailing separators go, but a bare drive gets its root back: C:\Omega\ becomes
            // C:\Omega, while D:\ becomes D: and then D:\ again.
            var p = dir.Trim().TrimEnd('\\', '/');
            if (p.Length == 2 && p[1] == ':') p += "\\"; // "C:" -> "C:\"
            return p;
        }

        /// <summary>Firmy z Omega.mdb (T002_PripojeneFirmy): ID firmy, názov, rok, priečinok.
        /// Chyba = prázdny zoznam + popis.</summary>
        public static List<OmegaFirm> ListFirms(string omegaDir, out string error)
        {
            var list = new List<OmegaFirm>();
            // error is always assigned, empty on success. On failure the returned list is empty,
            // never null.
            error = "";
            if (string.IsNullOrEmpty(omegaDir))
            {
                error = "Omega sa nenašla";
                return list;
            }
            string omegaMdb;
            try
            {
                omegaMdb = Path.Combine(omegaDir, "Omega.mdb");
                if (!File.Exists(omegaMdb))
                {
                    error = "v " + omegaDir + " chýba Omega.mdb";
                    return list;
                }
            }
            catch (Exception e)
            {
                // Path.Combine throws on invalid characters, and the catch turns that into a
                // message.
                error = "neplatný priečinok Omegy (" + Short(e.Message) + ")";
                return list;
            }
            var lastError = "";
            var lastOleDb = "";
            // An exception moves on to the next provider, while a successful query returns at
            // once, even with no rows.
            foreach (var provider in Providers)
            {
                try
                {
                    var found = new List<OmegaFirm>();
                    using (var cn = new OleDbConnection(Conn(provider, omegaMdb)))
                    {
                        cn.Open();
                        // Rows come in C020_PoradoveCislo order. Columns 3 and 4 give the folder
                        // and file name of the firm's own database.
                        using (var cmd = new OleDbCommand(
                            "SELECT C010_IDFirma, C102_FirmaMeno, C103_FirmaUctovnyRok, " +
                            "C100_AdresarSuboru, C101_MenoSuboru FROM T002_PripojeneFirmy " +
                            "ORDER BY C020_PoradoveCislo", cn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var firm = new OmegaFirm
                                {
                                    Id = Str(r.GetValue(0)),
                                    Name = Str(r.GetValue(1)),
                                    Year = Int(r.GetValue(2)),
                                };
                                var folderRaw = Str(r.GetValue(3));
                                firm.Folder = LastSegment(folderRaw);
                                firm.DbPath = DbPath(omegaDir, folderRaw, Str(r.GetValue(4)));
                                // Rows with an empty id are skipped, so the list can be empty even
                                // when the table has rows.
                                if (firm.Id.Length > 0)
                                    found.Add(firm);
                            }
                        }
                    }
                    if (found.Count == 0)
                        error = "v Omege nie je pripojená žiadna firma";
                    return found;
                }
                catch (OleDbException e)
                {
                    lastError = e.Message;
                    // The OLE DB message is kept apart so that it wins in the final message over a
                    // later non-database failure from another provider.
                    lastOleDb = e.Message;
                }
                catch (Exception e)
                {
                    lastError = e.Message;
                }
            }
            // Reached only when every provider threw. Short keeps the message on one line of at
            // most 90 characters.
            error = "Omega.mdb sa nepodarilo otvoriť (" + Short(lastOleDb.Length > 0 ? lastOleDb : lastError) + ")";
            return list;
        }

        static string DbPath(string omegaDir, string folder, string file)
        {
            // Relative folders are resolved against the Omega directory: folder Data\F1 and file
            // X.mdb give omegaDir\Data\F1\X.mdb, while a rooted folder is used unchanged. Empty
            // input or an invalid path yields an empty string.
            if (folder.Length == 0 || file.Length == 0) return "";
            try
            {
                if (!Path.IsPathRooted(folder))
                    folder = Path.Combine(omegaDir, folder);
                return Path.Combine(folder, file);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Používatelia firmy z jej databázy (T004_Uzivatelia): len tí
        /// s vyplneným e-mailom KROS účtu. Admini navrchu.
        /// Chyba (ide o SQL firmu, databáza neexistuje, nedá sa otvoriť...) = prázdny zoznam + popis.</summary>
        public static List<OmegaUser> ListUsers(OmegaFirm firm, out string error)
        {
            var list = new List<OmegaUser>();
            error = "";
            // A null firm is treated like a firm without a database path.
            var dbPath = firm?.DbPath ?? "";
            if (dbPath.Length == 0)
            {
                error = "Omega.mdb neuvádza databázu firmy";
                return list;
            }
            // SQL firms are rejected before any file check, because only Access files are read
            // here.
            if (IsSqlDatabase(dbPath))
            {
                error = "firma je v SQL databáze (" + Path.GetFileName(dbPath) + "), zoznam používateľov sa z nej nedá prečítať – zadajte prihlasovacie meno ručne";
                return list;
            }
            try
            {
                if (!File.Exists(dbPath))
                {
                    error = "databáza firmy " + dbPath + " neexistuje";
                    return list;
                }
            }
            catch (Exception e)
            {
                error = "neplatná cesta k databáze firmy (" + Short(e.Message) + ")";
                return list;
            }
            var lastError = "";
            var lastOleDb = "";
            foreach (var provider in Providers)
            {
                try
                {
                    var admins = new List<OmegaUser>();
                    var rest = new List<OmegaUser>();
                    // Duplicates are detected by mail value, ignoring case, so the first row with
                    // a given mail decides its admin status.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    using (var cn = new OleDbConnection(Conn(provider, dbPath)))
                    {
                        cn.Open();
                        using (var cmd = new OleDbCommand(
                            "SELECT C000_ID, C103_Spravca, C120_Mail FROM T004_Uzivatelia " +
                            "ORDER BY C000_ID", cn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                var mail = Str(r.GetValue(2));
                                if (mail.Length == 0 || !seen.Add(mail))
                                    continue; // bez e-mailu sa nezobrazí, duplicita sa nezobrazí dvakrát
                                var u = new OmegaUser { Login = mail, IsAdmin = Flag(r.GetValue(1)) };
                                // Admins go first, and each group keeps its C000_ID order. Rows 1
                                // (user, mail a), 2 (admin, mail b) and 3 (admin, mail A) give b
                                // then a, with row 3 skipped as a duplicate of a.
                                if (u.IsAdmin) admins.Add(u); else rest.Add(u);
                            }
                        }
                    }
                    admins.AddRange(rest);
                    // When no row qualifies, the empty list comes with an explanatory error even
                    // though the read succeeded.
                    if (admins.Count == 0)
                        error = "žiadny používateľ firmy nemá vyplnený e-mail KROS účtu";
                    return admins;
                }
                catch (OleDbException e)
                {
                    lastError = e.Message;
                    lastOleDb = e.Message;
                }
                catch (Exception e)
                {
                    lastError = e.Message;
                }
            }
            error = "databázu firmy sa nepodarilo otvoriť (" + Short(lastOleDb.Length > 0 ? lastOleDb : lastError) + ")";
            return list;
        }

        /// <summary>Overenie používateľa Omega: vyrobí skúšobný súbor na autoimport a konfiguráciu,
        /// spustí s ňou Intro.exe a podľa toho, čo Omega dopíše do AkciaOmega.log, rozhodne,
        /// či používateľ existuje.</summary>
        public static OmegaProbeResult VerifyUser(string omegaDir, string firmId, string firmDbPath,
            string firmName, string user, bool importWhileOpen, int timeoutMs)
        {
            // A null user or firm id becomes empty and both are trimmed, so whitespace-only input
            // fails the checks below.
            user = (user ?? "").Trim();
            firmId = (firmId ?? "").Trim();

            try
            {
                if (string.IsNullOrEmpty(omegaDir) || !HasIntro(omegaDir))
                    return OmegaProbeResult.Fail("Omega (Intro.exe) sa nenašla.");
            }
            catch (Exception e)
            {
                return OmegaProbeResult.Fail("Neplatný priečinok Omegy (" + Short(e.Message) + ").");
            }
            if (firmId.Length == 0)
                return OmegaProbeResult.Fail("Firma nemá ID z Omega.mdb, používateľa nemožno overiť.");
            if (user.Length == 0)
                return OmegaProbeResult.Fail("Zadajte používateľa Omegy.");

            bool acquired;
            // If another holder owns the lock, the probe is refused. A mutex that could not be
            // opened at all (null) lets the probe go on unlocked.
            var mutex = AcquireImportLock(out acquired);
            if (mutex != null && !acquired)
            {
                mutex.Dispose();
                return new OmegaProbeResult(OmegaProbeStatus.OmegaRunning,
                    "Prebieha import konektora do Omegy – skúste overenie o chvíľu.");
            }

            string tmp = null;
            bool introRunning = false;
            try
            {
                // Returns inside this try still pass through the finally below, which releases the
                // lock.
                var blocked = ImportBlockedBy(firmDbPath, firmName, importWhileOpen);
                if (blocked != null)
                    return new OmegaProbeResult(OmegaProbeStatus.OmegaRunning, blocked);

                // dočasný priečinok v Local AppData pre konfiguráciu a súbor na import
                tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WellaZa", "probe", Guid.NewGuid().ToString("N").Substring(0, 12));
                // Each probe gets its own folder named with 12 hex characters of a new GUID, so
                // concurrent probes do not share files.
                Directory.CreateDirectory(tmp);
                var txt = Path.Combine(tmp, "probe.txt");
                var cfg = Path.Combine(tmp, "probe.cfg");
                // The import file is written in code page 1250 without a BOM; the configuration
                // below is UTF-8 with a BOM, as UTF8Encoding(true) emits one.
                File.WriteAllBytes(txt, Cp1250.GetBytes("R00\tT04\r\n"));
                // CESTA points at the import file, and FIRMA and MENO carry the firm id and user
                // being checked. The configuration path, quoted for spaces, is Intro.exe's only
                // argument.
                File.WriteAllText(cfg,
                    "AKCIA = AUTOIMPORT\r\n" +
                    "CESTA = " + txt + "\r\n" +
                    "FIRMA = " + firmId + "\r\n" +
                    "MENO = " + user + "\r\n" +
                    "PREPOČTY = NIE\r\n" +
                    "PREPISAT = 0\r\n",
                    new UTF8Encoding(true));

                var log = Path.Combine(omegaDir, "AkciaOmega.log");
                // The log size before the run marks where this run's text starts, so older entries
                // cannot decide the result.
                long from = LogLength(log);
                // Intro.exe runs from the Omega directory without a window; CreateNoWindow takes
                // effect only with UseShellExecute false.
                var startInfo = new ProcessStartInfo(Path.Combine(omegaDir, "Intro.exe"), "\"" + cfg + "\"")
                {
                    WorkingDirectory = omegaDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                string appended = "";
                var sw = Stopwatch.StartNew();
                using (var p = Process.Start(startInfo))
                {
                    introRunning = true;
                    // Stopwatch time at which Intro.exe exited, used for the 3 s grace period
                    // below.
                    long exitedAtMs = 0;
                    do
                    {
                        // Each pass waits about 250 ms, on the process while it runs and by
                        // sleeping after it exited, then rereads everything appended since from.
                        if (!introRunning)
                            Thread.Sleep(250); // Intro už skončil – čaká sa na zápis do logu
                        else if (p.WaitForExit(250))
                        {
                            introRunning = false;
                            exitedAtMs = sw.ElapsedMilliseconds;
                        }
                        appended = Appended(log, from);
                        // On a decisive marker the process gets the rest of the timeout, at least
                        // 1000 ms, to finish. With timeoutMs 20000 and 6000 ms elapsed, it may
                        // wait up to 14000 ms more. The log is then read once more in case the
                        // last lines came late.
                        if (Decisive(appended))
                        {
                            // v logu je rozhodnutie – počká sa na koniec Intro a log sa dočíta
                            if (introRunning && p.WaitForExit(Math.Max(1000, timeoutMs - (int)sw.ElapsedMilliseconds)))
                                introRunning = false;
                            appended = Appended(log, from);
                            break;
                        }
                        // ak v logu 3 s po skončení procesu nie je nič, ďalej sa čaká zbytočne
                        if (!introRunning && sw.ElapsedMilliseconds - exitedAtMs > 3000)
                            break;
                    } while (sw.ElapsedMilliseconds < timeoutMs);
                }
                // Classify is told whether Intro.exe still runs, so it can mention that when the
                // log stayed empty.
                return Classify(appended, user, timeoutMs, introRunning);
            }
            catch (Exception e)
            {
                return OmegaProbeResult.Fail("Používateľa sa nepodarilo overiť (" + Short(e.Message) + ").");
            }
            finally
            {
                try
                {
                    // The temporary folder is kept while Intro.exe may still read the
                    // configuration, and is deleted only after the process ended.
                    if (tmp != null && !introRunning && Directory.Exists(tmp))
                        Directory.Delete(tmp, true);
                }
                catch
                {
                }
                // The mutex is released only when this call owns it, and disposed whenever it was
                // opened.
                if (acquired) { try { mutex.ReleaseMutex(); } catch { } }
                if (mutex != null) mutex.Dispose();
            }
        }

        // pomenovaný mutex importu konektora; acquired = podarilo sa ho prevziať,
        // null = mutex sa nepodarilo otvoriť
        static Mutex AcquireImportLock(out bool acquired)
        {
            acquired = false;
            Mutex m = null;
            try
            {
                m = new Mutex(false, ImportMutexName);
                // WaitOne(0) tests the lock without blocking. An abandoned mutex is owned after
                // the exception and counts as acquired.
                try { acquired = m.WaitOne(0); }
                catch (AbandonedMutexException) { acquired = true; }
                return m;
            }
            catch
            {
                // Any failure to open the named mutex yields null with acquired false.
                if (m != null) m.Dispose();
                acquired = false;
                return null;
            }
        }

        static bool Decisive(string appended)
        {
            // Any of the three markers means the log holds an outcome, which ends the polling loop
            // early.
            return Has(appended, "Neexistujúci užívateľ")
                || Has(appended, "Chyba v súbore")
                || Has(appended, "Import bol úspešne ukončený");
        }

        static bool Has(string text, string marker)
        {
            // Case-insensitive ordinal search, so an empty text never matches a marker.
            return text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static OmegaProbeResult Classify(string appended, string user, int timeoutMs, bool introRunning)
        {
            // The unknown-user marker is checked before the success marker, so it wins if both
            // appear.
            if (Has(appended, "Neexistujúci užívateľ"))
                return new OmegaProbeResult(OmegaProbeStatus.InvalidUser,
                    "Používateľ '" + user + "' v Omege neexistuje.");
            if (Has(appended, "Import bol úspešne ukončený"))
                return new OmegaProbeResult(OmegaProbeStatus.Ok, "Používateľ overený.");

            var lines = new List<string>();
            // Blank lines are dropped, so the fallback messages below point at real log text.
            foreach (var raw in appended.Split('\n'))
            {
                var l = raw.Trim();
                if (l.Length > 0) lines.Add(l);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                // For a configuration error, the line after the marker is reported, or the marker
                // line itself when it is the last one.
                if (Has(lines[i], "Chyba v súbore"))
                    return OmegaProbeResult.Fail("Omega odmietla konfiguráciu autoimportu: " + Short(i + 1 < lines.Count ? lines[i + 1] : lines[i]));
            }
            // With no new text at all, the message gives the timeout in whole seconds, so 15000 ms
            // shows as 15. It also notes when Intro.exe is still running.
            if (lines.Count == 0)
                return OmegaProbeResult.Fail("Používateľa sa nepodarilo overiť – Omega do " + timeoutMs / 1000
                    + " s nezapísala výsledok do AkciaOmega.log" + (introRunning ? "; Intro.exe ešte beží, počkajte na jeho ukončenie" : "") + ".");
            // Otherwise the last non-empty appended line is shown.
            return OmegaProbeResult.Fail("Používateľa sa nepodarilo overiť: " + Short(lines[lines.Count - 1]));
        }

        static long LogLength(string path)
        {
            // A missing or unreadable log counts as length 0, so later reads start at the
            // beginning of the file.
            try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
            catch { return 0; }
        }

        static string Appended(string path, long from)
        {
            try
            {
                if (!File.Exists(path)) return "";
                // Shared read, write and delete access lets the file be opened while Intro.exe
                // still writes to it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file now shorter than the start offset is read from its beginning.
                    if (fs.Length < from) from = 0; // log bol medzitým skrátený alebo prepísaný
                    if (fs.Length == from) return "";
                    fs.Seek(from, SeekOrigin.Begin);
                    var buf = new byte[fs.Length - from];
                    int n = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the file ends, and only the bytes read are decoded.
                    while (n < buf.Length)
                    {
                        int r = fs.Read(buf, n, buf.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                    return Cp1250.GetString(buf, 0, n);
                }
            }
            catch
            {
                // Any error reads as no new text, which the polling loop treats like an empty log.
                return "";
            }
        }

        public static bool IsRunning()
        {
            // A process named either Omega or Intro counts as running.
            return Exists("Omega") || Exists("Intro");
        }

        /// <summary>Firma v MDB je otvorená, ak vedľa jej databázy existuje zámkový súbor .ldb.
        /// Pri SQL firme sa to takto zistiť nedá (vráti false).</summary>
        public static bool IsFirmOpen(string dbPath)
        {
            if (string.IsNullOrEmpty(dbPath)) return false;
            if (IsSqlDatabase(dbPath)) return false;
            // The lock file shares the database's name, so D:\F\firma.mdb is checked as
            // D:\F\firma.ldb. Only the lock file's existence is tested.
            try { return File.Exists(Path.ChangeExtension(dbPath, ".ldb")); }
            catch { return false; }
        }

        /// <summary>Kde beží Omega.exe: v relácii tohto procesu, v inej relácii počítača,
        /// alebo prázdny text, ak nebeží.</summary>
        public static string RunningSessionNote()
        {
            try
            {
                // Omega processes are compared by session id with this process, and a match in
                // this session takes precedence.
                int session = Process.GetCurrentProcess().SessionId;
                var all = Process.GetProcessesByName("Omega");
                try
                {
                    if (all.Length == 0) return "";
                    foreach (var p in all)
                        if (p.SessionId == session) return "v tejto relácii";
                    return "v inej relácii tohto počítača (iný používateľ)";
                }
                finally
                {
                    // Every Process object is disposed, on the early returns above as well.
                    foreach (var p in all) p.Dispose();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Beží niektorý Intro.exe (prebiehajúci autoimport).</summary>
        public static bool IsBatchImportRunning()
        {
            return Exists("Intro");
        }

        /// <summary>Databázový súbor firmy existuje.</summary>
        public static bool FirmDbExists(string dbPath)
        {
            if (string.IsNullOrEmpty(dbPath)) return false;
            try { return File.Exists(dbPath); }
            catch { return false; }
        }

        /// <summary>Dôvod, prečo teraz nemožno spustiť import do Omegy; null = import je možný.</summary>
        public static string ImportBlockedBy(string firmDbPath, string firmName, bool importWhileOpen)
        {
            // A running Intro.exe blocks the import even when importWhileOpen allows an open firm.
            if (IsBatchImportRunning())
                return "Prebieha iný import do Omegy, skúste o chvíľu.";
            if (importWhileOpen)
                return null; // import je povolený aj pri otvorenej firme
            if (IsSqlDatabase(firmDbPath))
                return null; // pri SQL firme sa otvorenie nezisťuje
            // Without a locatable firm database, an open firm cannot be detected. The import is
            // then blocked only if Omega runs at all, and the message tells in which session.
            if (string.IsNullOrEmpty(firmDbPath) || !FirmDbExists(firmDbPath))
            {
                if (!IsRunning()) return null; // Omega nebeží
                var why = string.IsNullOrEmpty(firmDbPath)
                    ? "Omega.mdb neuvádza databázu firmy " + firmName
                    : "databáza firmy " + firmName + " na ceste " + firmDbPath + " neexistuje";
                return "Omega beží " + RunningSessionNote() + " – zatvorte ju a uložte znova ("
                    + why + ", konektor nevie zistiť, ktorá firma je otvorená).";
            }
            // Otherwise a lock file beside the database marks the firm as open.
            if (IsFirmOpen(firmDbPath))
                return "Firma " + firmName + " je v Omege otvorená, zatvorte ju (alebo prepnite na inú firmu) a uložte znova.";
            return null;
        }

        static bool Exists(string name)
        {
            try
            {
                // Every returned Process is disposed, and any failure counts as not running.
                var all = Process.GetProcessesByName(name);
                bool r = all.Length > 0;
                foreach (var p in all) p.Dispose();
                return r;
            }
            catch
            {
                return false;
            }
        }

        static string Str(object v)
        {
            // Null and DBNull become empty; other values are converted invariantly and trimmed.
            return v == null || v is DBNull ? "" : (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "").Trim();
        }

        static bool Flag(object v)
        {
            // Boolean columns are used as they are, and numeric ones count as true when nonzero,
            // so -1 and 1 both mean true.
            if (v is bool) return (bool)v;
            return Int(v) != 0;
        }

        static int Int(object v)
        {
            // Null, DBNull and values that fail conversion all become 0.
            try { return v == null || v is DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        static string LastSegment(string path)
        {
            // Empty segments are removed, so a trailing separator is ignored: Data\F1\ gives F1.
            var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? "" : parts[parts.Length - 1].Trim();
        }

        static string Short(string s)
        {
            // Line breaks become spaces and trailing periods are dropped so the text fits into a
            // sentence. Text above 90 characters is cut to 89 plus an ellipsis, 90 in all.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim().TrimEnd('.');
            return s.Length > 90 ? s.Substring(0, 89) + "…" : s;
        }
    }
}
