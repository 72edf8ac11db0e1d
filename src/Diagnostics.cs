/*
 * Gathers a diagnostic snapshot of the connector, the Windows host, the install located by
 * OmegaInstall, the scheduled task and each pairing, and packs it into one zip. Collect makes a
 * private temp folder and has a Bundle fill it. It then zips the folder to a .part file beside the
 * target and renames it, and removes the temp folder whatever happens. Bundle runs each collection
 * step through Try, so a failing step becomes a note instead of ending the run. Steps append text
 * to a shared summary buffer and copy whole files or their tails into the temp folder.
 * WriteSummary runs last because it writes summary.txt from the lists the earlier steps filled.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WellaZa
{
    /// <summary>
    /// Static entry point (Collect) plus shared helpers that describe files, paths, processes and
    /// registry values as short one-line strings for the summary.
    /// </summary>
    internal static class Diagnostics
    {
        // Bundle builder

        private const long LogTailBytes=2*1024*1024;
        /// <summary>
        /// Tail limits for copied files: 2*1024*1024 = 2097152 bytes for the connector's own logs,
        /// 200*1024 = 204800 bytes for the smaller external logs and protocols.
        /// </summary>
        private const long SmallTailBytes=200*1024;
        /// <summary>
        /// Maximum number of entries Listing prints per folder; the rest are reported only as a
        /// count.
        /// </summary>
        private const int ListingCap=2000;

        /// <summary>
        /// Win32 call used by MappedTarget to resolve a mapped drive letter to its network path; it
        /// returns 0 on success and fills remoteName.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mpr.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName,System.Text.StringBuilder remoteName,ref int length);

        // Zostaví zip v plocha/Dokumenty a vráti jeho cestu
        public static string Collect()
        {
            // The name carries a minute-resolution timestamp, so two runs within the same minute
            // produce the same name, and the older zip is replaced at the Move below.
            string output=System.IO.Path.GetFullPath(System.IO.Path.Combine(OutputFolder(),
                "WellaZa-diagnostika-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".zip"));
            // The zip is first written under a .part name, so a file with the final name only
            // appears once compression has completed.
            string part=output+".part";
            // A fresh folder named with the first 12 hex digits of a new GUID keeps concurrent
            // runs from sharing files.
            string temp=System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "WellaZa-diag-"+Guid.NewGuid().ToString("N").Substring(0,12));
            System.IO.Directory.CreateDirectory(temp);
            try
            {
                // Build writes every collected file and summary.txt into temp; it must finish
                // before the folder is zipped.
                new Bundle(temp).Build();
                DeleteIfExists(part);
                // The false argument leaves the temp folder's own name out of the entry paths, so
                // entries sit at the archive root. UTF8 encodes entry names that contain non-ASCII
                // characters.
                System.IO.Compression.ZipFile.CreateFromDirectory(temp,part,
                    System.IO.Compression.CompressionLevel.Optimal,false,Encoding.UTF8);
                // File.Move fails if the destination exists, so any earlier zip with the same
                // minute-stamped name is removed first.
                DeleteIfExists(output);
                System.IO.File.Move(part,output);
                return output;
            }
            finally
            {
                // After a successful Move the .part file no longer exists, so this only cleans up
                // after a failure. Both cleanups swallow their errors so they cannot hide the
                // original exception.
                DeleteIfExists(part);
                try{System.IO.Directory.Delete(temp,true);}catch{}
            }
        }

        // Priečinok pre bundle: plocha, ak existuje, inak Dokumenty, inak temp
        private static string OutputFolder()
        {
            // Candidates are tried in order: the desktop first, then the Documents folder. The
            // temp path is the fallback when neither resolves to an existing directory.
            var candidates=new[]{Environment.SpecialFolder.DesktopDirectory,
                                 Environment.SpecialFolder.Personal};
            foreach(Environment.SpecialFolder candidate in candidates)
            {
                try
                {
                    string dir=Environment.GetFolderPath(candidate);
                    if(!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) return dir;
                }
                catch{}
            }
            return System.IO.Path.GetTempPath();
        }

        /// <summary>
        /// Best-effort delete: a missing file or a failed delete is silently ignored.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            try{if(System.IO.File.Exists(path)) System.IO.File.Delete(path);}catch{}
        }

        // Skopíruje najviac posledných maxBytes súboru; vráti počet skopírovaných bajtov
        private static long CopyTail(string src,string dest,long maxBytes,out bool truncated)
        {
            // ReadWrite and Delete sharing let the copy open a log that another process is still
            // writing to or is about to delete.
            using(var input=new System.IO.FileStream(src,System.IO.FileMode.Open,System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite|System.IO.FileShare.Delete))
            using(var output=new System.IO.FileStream(dest,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None))
            {
                // Example: a 5 MiB file with maxBytes 2 MiB seeks to offset 3 MiB and copies the
                // last 2 MiB, with truncated set to true. Callers pass Int64.MaxValue to copy a
                // file whole.
                truncated=input.Length>maxBytes;
                if(truncated) input.Seek(input.Length-maxBytes,System.IO.SeekOrigin.Begin);
                input.CopyTo(output);
                // Reports the bytes actually written, which can differ from maxBytes when the
                // source is shorter.
                return output.Length;
            }
        }

        /// <summary>
        /// Appends a header with the folder's path kind, then one line per entry, newest first:
        /// timestamp, size right-aligned to 12 characters or &lt;DIR&gt;, and name. A missing
        /// folder produces a single line.
        /// </summary>
        private static void Listing(StringBuilder sb,string dir)
        {
            if(!System.IO.Directory.Exists(dir))
            {
                sb.AppendLine(dir+" (neexistuje)");
                return;
            }
            sb.AppendLine(dir+" – "+PathKind(dir));
            System.IO.FileSystemInfo[] items=new System.IO.DirectoryInfo(dir).GetFileSystemInfos();
            // Comparing b to a sorts by LastWriteTime in descending order, so the most recently
            // changed entries come first and survive the ListingCap cut.
            Array.Sort(items,delegate(System.IO.FileSystemInfo a,System.IO.FileSystemInfo b)
                {return b.LastWriteTime.CompareTo(a.LastWriteTime);});
            for(int i=0;i<items.Length;i++)
            {
                // Example: 2500 entries print 2000 lines followed by a line saying 500 more. The
                // closing count always shows the full 2500.
                if(i>=ListingCap)
                {
                    sb.AppendLine("  … a ďalších "+(items.Length-ListingCap)+" položiek");
                    break;
                }
                System.IO.FileSystemInfo item=items[i];
                // Anything without the Directory attribute is treated as a file, and the cast to
                // FileInfo reads its length.
                string size=(item.Attributes&System.IO.FileAttributes.Directory)!=0?
                    "<DIR>":((System.IO.FileInfo)item).Length.ToString();
                sb.AppendLine("  "+item.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")+"  "+
                    size.PadLeft(12)+"  "+item.Name);
            }
            sb.AppendLine("  ("+items.Length+" položiek)");
        }

        /// <summary>
        /// Returns up to count full paths ordered from most to least recently written. Passing
        /// count equal to the array length just sorts the files.
        /// </summary>
        private static string[] Newest(string[] files,int count)
        {
            var infos=new List<System.IO.FileInfo>();
            foreach(string f in files) infos.Add(new System.IO.FileInfo(f));
            infos.Sort(delegate(System.IO.FileInfo a,System.IO.FileInfo b)
                {return b.LastWriteTime.CompareTo(a.LastWriteTime);});
            var paths=new List<string>();
            for(int i=0;i<infos.Count && i<count;i++) paths.Add(infos[i].FullName);
            return paths.ToArray();
        }

        // Všeobecné zisťovania

        private static string WindowsVersion()
        {
            try
            {
                // On a 64-bit OS the 64-bit registry view is requested explicitly, so the result
                // does not depend on whether the connector runs as a 32- or 64-bit process.
                using(Microsoft.Win32.RegistryKey baseKey=Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem ?
                    Microsoft.Win32.RegistryView.Registry64:Microsoft.Win32.RegistryView.Default))
                using(Microsoft.Win32.RegistryKey key=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if(key!=null)
                {
                    string product=Str(key.GetValue("ProductName"));
                    string display=Str(key.GetValue("DisplayVersion"));
                    // DisplayVersion is preferred; ReleaseId is used only when DisplayVersion is
                    // empty or absent.
                    if(display.Length==0) display=Str(key.GetValue("ReleaseId"));
                    string build=Str(key.GetValue("CurrentBuild"));
                    string ubr=Str(key.GetValue("UBR"));
                    int buildNumber;
                    // Win11 má v ProductName stále "Windows 10..." – opravíme podľa buildu
                    if(int.TryParse(build,out buildNumber) && buildNumber>=22000
                       && product.StartsWith("Windows 10",StringComparison.OrdinalIgnoreCase))
                        product="Windows 11"+product.Substring("Windows 10".Length);
                    // Example: product "Windows 10 Pro", build "22000" and an empty display and
                    // UBR yield "Windows 11 Pro (build 22000)". An empty ProductName falls through
                    // to the generic version string below.
                    if(product.Length>0)
                        return product+(display.Length>0?" "+display:"")+
                            " (build "+build+(ubr.Length>0?"."+ubr:"")+")";
                }
            }
            catch{}
            // Reached when the key is missing, ProductName is empty or any registry read throws.
            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Reports the .NET Framework 4.x level from the Release value under NDP\v4\Full, always
        /// followed by the runtime's own CLR version. A registry failure is reported in the text
        /// rather than thrown.
        /// </summary>
        private static string DotNetVersion()
        {
            string clr="CLR "+Environment.Version;
            try
            {
                using(Microsoft.Win32.RegistryKey baseKey=Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,Environment.Is64BitOperatingSystem ?
                    Microsoft.Win32.RegistryView.Registry64:Microsoft.Win32.RegistryView.Default))
                using(Microsoft.Win32.RegistryKey key=baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if(key==null) return "4.x bez záznamu NDP\\v4\\Full; "+clr;
                    int release=0;
                    // An absent or non-numeric Release leaves release at 0, which falls into the
                    // lowest "older than 4.7.2" bucket.
                    int.TryParse(Str(key.GetValue("Release")),out release);
                    string name;
                    // Thresholds are checked from highest to lowest, so the first match gives the
                    // newest level whose threshold is met.
                    if(release>=533320) name="4.8.1";
                    else if(release>=528040) name="4.8";
                    else if(release>=461808) name="4.7.2";
                    else name="staršie než 4.7.2";
                    return ".NET Framework "+name+" (Release "+release+", Version "+Str(key.GetValue("Version"))+"); "+clr;
                }
            }
            catch(Exception err){return "nezistené ("+err.Message+"); "+clr;}
        }

        /// <summary>
        /// Counts running processes with this name (no .exe). Every returned Process object is
        /// disposed, and any failure counts as 0.
        /// </summary>
        private static int ProcessCount(string name)
        {
            try
            {
                System.Diagnostics.Process[] processes=System.Diagnostics.Process.GetProcessesByName(name);
                int count=processes.Length;
                foreach(System.Diagnostics.Process p in processes) p.Dispose();
                return count;
            }
            catch{return 0;}
        }

        // Všetky procesy daného mena (viacero = viac relácií / naraz spustený paralelný kus)
        private static string Processes(string name)
        {
            // Processes are fetched before the try so that the finally block can dispose all of
            // them on every return path.
            System.Diagnostics.Process[] processes=System.Diagnostics.Process.GetProcessesByName(name);
            try
            {
                if(processes.Length==0) return "nebeží";
                int currentSession=System.Diagnostics.Process.GetCurrentProcess().SessionId;
                var list=new List<string>();
                foreach(System.Diagnostics.Process p in processes)
                {
                    string session="";
                    // The session is marked as this session or another one, which shows whether a
                    // process belongs to the connector's own logon session. A session that cannot
                    // be read leaves the tag empty.
                    try{session=" [relácia "+p.SessionId+(p.SessionId==currentSession?", táto":", iná")+"]";}catch{}
                    // MainModule often cannot be read for processes of other users or of a
                    // different bitness. In that case only the PID is listed.
                    try{list.Add(p.MainModule.FileName+session);}catch{list.Add("PID "+p.Id+session);}
                }
                // Example result: "2× (C:\path\X.exe [relácia 1, táto]; PID 4321 [relácia 2,
                // iná])".
                return processes.Length+"× ("+string.Join("; ",list.ToArray())+")";
            }
            finally
            {
                foreach(System.Diagnostics.Process p in processes) p.Dispose();
            }
        }

        /// <summary>
        /// Runs a console program hidden and returns its combined stdout and stderr as one line. A
        /// timeout, an empty output or a start failure is turned into a descriptive string, so the
        /// method does not throw.
        /// </summary>
        private static string Capture(string exe,string args,int timeoutMs)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo info=new System.Diagnostics.ProcessStartInfo(exe,args);
                info.UseShellExecute=false;info.CreateNoWindow=true;
                info.RedirectStandardOutput=true;info.RedirectStandardError=true;
                using(System.Diagnostics.Process process=System.Diagnostics.Process.Start(info))
                {
                    // Oba prúdy čítajme paralelne, inak pri veľkom výpise volanie trvale uviaznuť
                    System.Threading.Tasks.Task<string> stdout=process.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> stderr=process.StandardError.ReadToEndAsync();
                    // The child is killed when it exceeds the timeout; the message gives whole
                    // seconds, for example 20000 ms gives "20 s".
                    if(!process.WaitForExit(timeoutMs))
                    {
                        try{process.Kill();}catch{}
                        return "neodpovedalo do "+(timeoutMs/1000)+" s";
                    }
                    // Line breaks become " | " so multi-line output stays on a single summary
                    // line.
                    string output=(stdout.Result+stderr.Result).Trim().Replace("\r\n"," | ").Replace("\n"," | ");
                    // When both streams are empty, the exit code is the only clue left, so it is
                    // reported instead.
                    return output.Length>0?output:"bez výstupu (exit "+process.ExitCode+")";
                }
            }
            catch(Exception err)
            {
                return "chyba – "+err.Message;
            }
        }

        /// <summary>
        /// Describes a file as "chýba" or as existing, plus its file version when present, its size
        /// (via Size) and its last write time.
        /// </summary>
        private static string FileDesc(string path)
        {
            if(!System.IO.File.Exists(path)) return "chýba";
            System.IO.FileInfo info=new System.IO.FileInfo(path);
            string version="";
            // FileVersion may be null for files without a version resource; that case and read
            // failures leave the version out.
            try{version=System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion??"";}catch{}
            return "existuje"+(version.Length>0?", verzia "+version:"")+", "+Size(info.Length)+", "+
                info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Database paths that OmegaInstall.IsSqlDatabase recognises are described without the
        /// lock-file check, since that check applies only to the file-based branch below. The other
        /// branch also reports whether a lock file marks the firm as open.
        /// </summary>
        private static string DbDesc(string dbPath)
        {
            if(string.IsNullOrEmpty(dbPath)) return "neuvedená";
            if(OmegaInstall.IsSqlDatabase(dbPath))
                return dbPath+" | SQL Server (MDF) | existuje: "+(OmegaInstall.FirmDbExists(dbPath)?"áno":"nie")+
                    " | zámok .ldb: nemá (SQL edícia, import beží aj pri otvorenej firme) | "+PathKind(dbPath);
            return dbPath+" | existuje: "+(OmegaInstall.FirmDbExists(dbPath)?"áno":"nie")+
                " | otvorená v Omege (.ldb): "+(OmegaInstall.IsFirmOpen(dbPath)?"áno":"nie")+
                " | "+PathKind(dbPath);
        }

        /// <summary>
        /// One-line existence check plus path kind for a folder; null or empty reads as not set.
        /// </summary>
        private static string DirDesc(string dir)
        {
            if(string.IsNullOrEmpty(dir)) return "nenastavený";
            return dir+" | existuje: "+(System.IO.Directory.Exists(dir)?"áno":"nie")+" | "+PathKind(dir);
        }

        /// <summary>
        /// Classifies a path for the summary: UNC share, relative, mapped network drive with its
        /// target, fixed, removable, unmounted or another drive type.
        /// </summary>
        private static string PathKind(string path)
        {
            try
            {
                // The UNC test runs first because a UNC root has no drive letter for the later
                // checks.
                if(path.StartsWith(@"\\")) return "UNC cesta (sieťová zložka)";
                if(!System.IO.Path.IsPathRooted(path)) return "relatívna cesta";
                string root=System.IO.Path.GetPathRoot(path)??"";
                // Only roots of the form "X:" continue to the drive lookup; any other rooted form
                // is reported as unknown.
                if(root.Length<2 || root[1]!=':') return "neznámy typ cesty";
                string drive=root.Substring(0,2).ToUpperInvariant();
                System.IO.DriveType type=new System.IO.DriveInfo(drive).DriveType;
                if(type==System.IO.DriveType.Network)
                {
                    string target=MappedTarget(drive);
                    return "sieťový (mapovaný) disk "+drive+(target.Length>0?" → "+target:"");
                }
                if(type==System.IO.DriveType.Fixed) return "lokálny disk "+drive;
                if(type==System.IO.DriveType.Removable) return "vymeniteľný disk "+drive;
                if(type==System.IO.DriveType.NoRootDirectory) return "disk "+drive+" nie je pripojený";
                return "disk "+drive+" ("+type+")";
            }
            catch(Exception err)
            {
                return "typ cesty sa nedá zistiť ("+err.Message+")";
            }
        }

        /// <summary>
        /// Returns the remote path behind a drive such as "Z:", or an empty string when it is not a
        /// mapped connection or the call fails.
        /// </summary>
        private static string MappedTarget(string drive)
        {
            try
            {
                var builder=new System.Text.StringBuilder(1024);
                // The buffer length is passed in characters, matching the StringBuilder capacity
                // of 1024.
                int length=builder.Capacity;
                return WNetGetConnection(drive,builder,ref length)==0?builder.ToString():"";
            }
            catch{return "";}
        }

        /// <summary>
        /// Builds the per-pairing state file name. Example: SubjectId "ab.c/1" becomes
        /// "pairing_ab_c_1.json", and a null id gives "pairing_.json". Config copies files by the
        /// matching pattern "pairing_*.json".
        /// </summary>
        private static string StateFileName(Pairing pairing)
        {
            return "pairing_"+System.Text.RegularExpressions.Regex.Replace(pairing.SubjectId??"","[^A-Za-z0-9_-]","_")+".json";
        }

        /// <summary>
        /// Turns a parsed JSON value into display text: strings and IConvertible values (numbers,
        /// booleans) use invariant formatting, and nested objects or arrays are serialized back to
        /// JSON.
        /// </summary>
        private static string JsonText(object value)
        {
            if(value==null) return "";
            if(value is string || value is IConvertible) return Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture);
            return Json.Serialize(value);
        }

        /// <summary>
        /// Null-safe lookup: a missing settings dictionary or key yields an empty string, never
        /// null.
        /// </summary>
        private static string Get(Dictionary<string,string> settings,string key)
        {
            string value;
            return settings!=null && settings.TryGetValue(key,out value)?value:"";
        }

        private static string Val(string s)
        {
            // Shows empty settings explicitly instead of leaving a blank after the label.
            return string.IsNullOrEmpty(s)?"(nenastavené)":s;
        }

        /// <summary>
        /// Invariant-culture text of a registry value, trimmed; null becomes an empty string.
        /// </summary>
        private static string Str(object v)
        {
            return (Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture)??"").Trim();
        }

        /// <summary>
        /// Integer division drops the remainder: 1023 gives "1023 B", 1536 gives "1 KB", and
        /// 2097152 gives "2048 KB".
        /// </summary>
        private static string Size(long bytes)
        {
            return bytes>=1024?(bytes/1024)+" KB":bytes+" B";
        }

        /// <summary>
        /// Example: "C:\Import\Firm\" gives "Firm", because trailing separators yield empty entries
        /// that are dropped. Null or separator-only input gives "".
        /// </summary>
        private static string LastSegment(string path)
        {
            string[] parts=(path??"").Split(new char[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries);
            return parts.Length==0?"":parts[parts.Length-1].Trim();
        }

        /// <summary>
        /// Makes a name usable as a single archive folder segment. Example: "My firm" gives
        /// "My_firm". Leading and trailing dots and underscores are trimmed, and a name that
        /// becomes empty falls back to "priecinok".
        /// </summary>
        private static string Sanitize(string name)
        {
            string cleaned=System.Text.RegularExpressions.Regex.Replace(name??"","[^A-Za-z0-9_.-]","_").Trim(new char[]{'.','_'});
            return cleaned.Length==0?"priecinok":cleaned;
        }

        /// <summary>
        /// The true argument makes WriteAllText emit a UTF-8 byte order mark before summary.txt and
        /// each listing.txt.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8Bom=new System.Text.UTF8Encoding(true);

        /// <summary>
        /// Keys printed from each pairing state file, in this fixed order. A key that is absent
        /// shows as "-".
        /// </summary>
        private static readonly string[] StateKeys=new string[]
            {"lastRun","lastError","lastImport","lastImportInfo","lastBatch","lastDocuments","lastPullInfo"};

        /// <summary>
        /// Collects one diagnostic run into root: summary holds the sectioned report text, added
        /// lists archive entries, notes records collection failures, and problems holds detected
        /// configuration issues. WriteSummary combines all four.
        /// </summary>
        private class Bundle
        {
            private readonly string root;
            private readonly StringBuilder summary=new StringBuilder();
            private readonly List<string> added=new List<string>();
            private readonly List<string> notes=new List<string>();
            private readonly List<string> problems=new List<string>();

            public Bundle(string root)
            {
                this.root=root;
            }

            public void Build()
            {
                // The empty, case-insensitive default remains in place if Settings.Load throws, so
                // every later Get still works on an empty dictionary.
                Dictionary<string,string> settings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                List<Pairing> pairings=new List<Pairing>();
                string omegaDir=null;

                // Settings, pairings and the detected folder are loaded first because the sections
                // below read them. A failed load leaves the default value and adds a note.
                Try("settings.txt",delegate(){settings=Settings.Load();});
                Try("pairings.txt",delegate(){pairings=Pairing.LoadAll();});
                Try("priečinok Omegy",delegate(){omegaDir=OmegaInstall.FindDir(Get(settings,"OmegaDir"));});

                Section("Konektor");
                // Every section runs inside Try, so an exception ends only that section; its
                // heading stays in the summary and the error appears under collection problems.
                Try("konektor",delegate(){Connector();});

                Section("Systém");
                Try("systém",delegate(){SystemInfo();});

                Section("Nastavenia (settings.txt)");
                Try("nastavenia",delegate(){SettingsSection(settings);});

                Section("Omega");
                Try("Omega",delegate(){Omega(settings,omegaDir);});

                Section("Plánovaná úloha "+Scheduler.TaskName);
                Try("plánovaná úloha",delegate(){ScheduledTask();});

                Section("Párovania (pairings.txt)");
                Try("párovania",delegate(){PairingsSection(pairings,settings);});

                Section("Logy ("+Paths.LogDir+")");
                Try("logy",delegate(){Logs(omegaDir);});

                // Config and ImportFolders only copy files into the archive, so they add no
                // heading to the summary.
                Try("konfigurácia",delegate(){Config();});
                Try("importné priečinky",delegate(){ImportFolders(pairings);});

                // Must run last: it writes the added and notes lists that every earlier step
                // fills.
                WriteSummary();
            }

            private void Connector()
            {
                System.Reflection.Assembly assembly=System.Reflection.Assembly.GetExecutingAssembly();
                var info=System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly);
                // The informational version is preferred. The numeric assembly version is used
                // when the attribute is missing or empty.
                string version=info!=null?info.InformationalVersion:"";
                if(string.IsNullOrEmpty(version)) version=assembly.GetName().Version.ToString();
                Line("Verzia",version);
                Line("Program",assembly.Location);
                Line("Domovský priečinok",Paths.Home);
                // The identity is disposed after the administrator role check.
                using(var identity=System.Security.Principal.WindowsIdentity.GetCurrent())
                    Line("Beží ako správca",new System.Security.Principal.WindowsPrincipal(identity)
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)?"áno":"nie");
            }

            private void SystemInfo()
            {
                Line("Windows",WindowsVersion());
                Line("64-bitový Windows",Environment.Is64BitOperatingSystem?"áno":"nie");
                Line("Proces konektora",Environment.Is64BitProcess?"64-bit":"32-bit");
                Line(".NET",DotNetVersion());
                PowerShell();
                Line("Používateľ",Environment.UserDomainName+@"\"+Environment.UserName);
                Line("Počítač",Environment.MachineName);
                Line("Terminálová relácia (RDP)",System.Windows.Forms.SystemInformation.TerminalServerSession?"áno":"nie");
                Line("Časové pásmo",TimeZoneInfo.Local.DisplayName);
            }

            /// <summary>
            /// On a 64-bit OS both the 32-bit and 64-bit registry views are read and each produces
            /// its own line; otherwise only the default view is read.
            /// </summary>
            private void PowerShell()
            {
                // Na 64-bit Windowsoch sa engine register-uje pre obe architektúry. Nastavenie sa
                // číta z registra presne tak ako ho číta .NET (Registry32/Registry64), nie len zo WOW6432Node
                Microsoft.Win32.RegistryView[] views=Environment.Is64BitOperatingSystem ?
                    new Microsoft.Win32.RegistryView[]{Microsoft.Win32.RegistryView.Registry32,
                                                       Microsoft.Win32.RegistryView.Registry64}:
                    new Microsoft.Win32.RegistryView[]{Microsoft.Win32.RegistryView.Default};
                foreach(Microsoft.Win32.RegistryView view in views)
                {
                    string label="Windows PowerShell";
                    if(Environment.Is64BitOperatingSystem)
                        label+=view==Microsoft.Win32.RegistryView.Registry32?" (32-bit, používa ju konektor)":
                            " (64-bit)";
                    using(Microsoft.Win32.RegistryKey baseKey=Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,view))
                    using(Microsoft.Win32.RegistryKey key=baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine"))
                    {
                        string version=key==null?"":Str(key.GetValue("PowerShellVersion"));
                        Line(label,version.Length>0?version:"nenájdená (chýba kľúč PowerShellEngine)");
                    }
                }
                string exe=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    @"WindowsPowerShell\v1.0\powershell.exe");
                Line("powershell.exe",(System.IO.File.Exists(exe)?"existuje":"chýba")+" ("+exe+")");
                // Runs powershell.exe with no profile and a 20 s timeout. The command prints every
                // execution policy scope as Scope=Policy joined by commas, followed by the
                // session's language mode.
                Line("Execution policy / language mode",Capture(exe,
                    "-NoProfile -NonInteractive -Command \"(Get-ExecutionPolicy -List | ForEach-Object "+
                    "{ $_.Scope.ToString() + '=' + $_.ExecutionPolicy.ToString() }) -join ', '; "+
                    "'LanguageMode=' + $ExecutionContext.SessionState.LanguageMode\"",20000));
            }

            private void SettingsSection(Dictionary<string,string> settings)
            {
                Line("settings.txt",System.IO.File.Exists(Paths.SettingsFile)?"existuje":"chýba (platia predvolené hodnoty)");
                Line("API (Api)",Val(Get(settings,"Api")));
                Line("Prihlasovacia stránka (Auth)",Val(Get(settings,"Auth")));
                Line("Discovery (Disc)",Val(Get(settings,"Disc")));
                Line("Prefix",Val(Get(settings,"Prefix")));
                Line("Režim prihlásenia (Mode)",Val(Get(settings,"Mode")));
                Line("OmegaUser",Val(Get(settings,"OmegaUser")));
                Line("OmegaDir",Val(Get(settings,"OmegaDir")));
                // Any value other than "0", including a missing key, is shown as enabled.
                Line("Prepočty po importe (AutoImportPrepocty)",Get(settings,"AutoImportPrepocty")=="0"?"nie":"áno");
                // Only the exact value "1" counts as enabled; anything else, including a missing
                // key, counts as off.
                bool whileOpen=Get(settings,"AutoImportWhileOpen")=="1";
                Line("Import aj pri otvorenej firme (AutoImportWhileOpen)",whileOpen?"áno":"nie");
                if(whileOpen)
                    problems.Add("Import aj pri otvorenej firme je zapnutý: konektor čaká len na skončenie "+
                        "iného importu (Intro.exe), nie na zatvorenie firmy v Omege.");
            }

            private void Omega(Dictionary<string,string> settings,string omegaDir)
            {
                Line("Priečinok z nastavení",Val(Get(settings,"OmegaDir")));
                // When no folder was detected, only the not-found line is written for it. The
                // process lines and the firm listing below still run.
                if(omegaDir==null)
                {
                    Line("Zistený priečinok","nenašiel sa (nastavenie, registre Uninstall, C:\\Omega)");
                }
                else
                {
                    Line("Zistený priečinok",omegaDir+" – "+PathKind(omegaDir));
                    Line("Intro.exe",FileDesc(System.IO.Path.Combine(omegaDir,"Intro.exe")));
                    Line("Omega.exe",FileDesc(System.IO.Path.Combine(omegaDir,"Omega.exe")));
                    Line("Omega.mdb",FileDesc(System.IO.Path.Combine(omegaDir,"Omega.mdb")));
                    Line("Omega.ldb (Omega spustená)",System.IO.File.Exists(System.IO.Path.Combine(omegaDir,"Omega.ldb"))?
                        "existuje":"chýba");
                    Line("AkciaOmega.log",FileDesc(System.IO.Path.Combine(omegaDir,"AkciaOmega.log")));
                }
                Line("Procesy Omega.exe",Processes("Omega"));
                // A second process lookup supplies the count used by the multiple-sessions
                // warning.
                int omegaCount=ProcessCount("Omega");
                if(omegaCount>1)
                    problems.Add("Omega.exe beží "+omegaCount+
                        "× – viac relácií naraz (terminálový server); párovanie bez uloženej databázy "+
                        "firmy by čakalo na zatvorenie všetkých.");
                Line("Procesy Intro.exe",Processes("Intro"));

                string error;
                // Each firm gets a numbered line with id, name, year and folder, and an indented
                // line describing its database through DbDesc.
                List<OmegaFirm> firms=OmegaInstall.ListFirms(omegaDir,out error);
                Line("Firmy v Omega.mdb",firms.Count==0?"chyba – "+error:firms.Count.ToString());
                for(int i=0;i<firms.Count;i++)
                {
                    OmegaFirm firm=firms[i];
                    summary.AppendLine("  "+(i+1)+". "+firm.Id+" | "+firm.Name+" | rok "+firm.Year+" | "+firm.Folder);
                    summary.AppendLine("     databáza: "+DbDesc(firm.DbPath));
                }
            }

            private void ScheduledTask()
            {
                bool exists=Scheduler.Exists();
                Line("Zaregistrovaná",exists?"áno":"nie");
                // Nothing more can be read about a task that is not registered.
                if(!exists) return;

                string logonType;
                string principal=Scheduler.Principal(out logonType);
                // For InteractiveToken the logon type is followed by a note that the task runs
                // only while that account is logged on.
                Line("Účet úlohy",principal.Length>0?principal+(logonType.Length>0?" ("+logonType+
                    (logonType=="InteractiveToken"?" = beží len, kým je tento účet prihlásený":"")+")":""):
                    "nepodarilo sa prečítať");
                string currentUser=Environment.UserDomainName+@"\"+Environment.UserName;
                // Only the part after the last backslash is compared, without case. Example:
                // "PC\User" matches a current user name of "user".
                if(principal.Length>0 && !string.Equals(
                    principal.Substring(principal.LastIndexOf('\\')+1),Environment.UserName,StringComparison.OrdinalIgnoreCase))
                    problems.Add("Plánovaná úloha patrí účtu "+principal+", konektor teraz beží ako "+currentUser+
                        ": úloha beží len v relácii svojho účtu a s jeho nastaveniami a párovaniami.");

                string command=Scheduler.CurrentCommand();
                string mine=System.Reflection.Assembly.GetExecutingAssembly().Location;
                Line("Program úlohy",command??"nepodarilo sa prečítať");
                // Shows whether the task launches this very executable, compared as paths without
                // case.
                if(command!=null) Line("Zhoduje sa s touto kópiou",
                    string.Equals(command,mine,StringComparison.OrdinalIgnoreCase)?"áno":"nie ("+mine+")");

                string described=Scheduler.Describe();
                if(described==null)
                {
                    Line("schtasks /Query /V","nepodarilo sa prečítať");
                    return;
                }
                summary.AppendLine("schtasks /Query /V:");
                // Carriage returns are removed and blank lines are skipped. The remaining lines
                // are indented by four spaces under the heading.
                foreach(string raw in described.Replace("\r","").Split('\n'))
                    if(raw.Trim().Length>0) summary.AppendLine("    "+raw.TrimEnd());
            }

            private void PairingsSection(List<Pairing> pairings,Dictionary<string,string> settings)
            {
                Line("pairings.txt",System.IO.File.Exists(Paths.PairingsFile)?"existuje":"chýba");
                Line("Počet párovaní",pairings.Count.ToString());
                // Each pairing gets a numbered header followed by indented Sub lines. Problem
                // texts are added for a missing database path, an SQL database and invoice mode.
                for(int i=0;i<pairings.Count;i++)
                {
                    Pairing pairing=pairings[i];
                    summary.AppendLine("  "+(i+1)+". "+pairing.SubjectName+" ("+pairing.SubjectId+")");
                    Sub("Firma v Omege",pairing.OmegaFirm+" | OmegaFirmId: "+Val(pairing.OmegaFirmId));
                    Sub("Režim",pairing.IsJournal?"zaúčtované doklady (journal)":"faktúry (invoices)");
                    Sub("Omega používateľ",Val(pairing.OmegaUser)+" | automatický import: "+
                        (pairing.AutoImport?"áno":"nie")+" | AutoImportBat: "+Val(pairing.AutoImportBat));
                    Sub("Frekvencia",pairing.EveryMinutes+" min | vydané: "+(pairing.Issued?"áno":"nie")+
                        " | prijaté: "+(pairing.Received?"áno":"nie"));
                    Sub("Databáza firmy (OmegaDbPath)",DbDesc(pairing.OmegaDbPath));
                    // Uses the same rule as SettingsSection: only "1" counts as enabled. It
                    // chooses the wording of the warning below.
                    bool whileOpen=Get(settings,"AutoImportWhileOpen")=="1";
                    if(string.IsNullOrEmpty(pairing.OmegaDbPath))
                        problems.Add("Párovanie "+pairing.SubjectName+" nemá uloženú databázu firmy "+
                            "(uložené verziou 3.3.1 alebo staršou, alebo firma nie je v Omega.mdb): "+
                            (whileOpen?"zámok firmy sa pri zapnutom importe aj pri otvorenej firme "+
                             "nekontroluje":"import čaká, kým beží ktorýkoľvek proces Omegy – párovanie "+
                             "odstráňte a pridajte znova")+".");
                    else if(OmegaInstall.IsSqlDatabase(pairing.OmegaDbPath))
                        problems.Add("Firma "+pairing.OmegaFirm+" je v SQL databáze ("+
                            System.IO.Path.GetFileName(pairing.OmegaDbPath)+"): zámok firmy sa nekontroluje, "+
                            "import beží aj pri otvorenej firme.");
                    if(!pairing.IsJournal)
                        problems.Add("Párovanie "+pairing.SubjectName+" je v režime faktúry (T01): "+
                            "doklady idú do Fakturácie bez zaúčtovania; pre zaúčtované doklady "+
                            "(Účtovné doklady) párovanie pridajte znova.");
                    Sub("Importný priečinok (OutDir)",DirDesc(pairing.OutDir));
                    Sub("SPRACOVANE",string.IsNullOrEmpty(pairing.OutDir)?"-":
                        System.IO.Directory.Exists(System.IO.Path.Combine(pairing.OutDir,"SPRACOVANE"))?"existuje":"chýba");
                    Sub("Čaká na import",pairing.Pending()+" súborov");
                    // State parsing runs in its own Try, so a broken state file for one pairing
                    // becomes a note while the loop continues with the next pairing.
                    Try("stav párovania "+pairing.SubjectName,delegate(){PairingState(pairing);});
                }
            }

            private void PairingState(Pairing pairing)
            {
                string file=StateFileName(pairing);
                // State files sit in Paths.Home\state and are named by StateFileName, the same
                // folder and pattern that Config copies from.
                string path=System.IO.Path.Combine(Paths.Home,"state",file);
                if(!System.IO.File.Exists(path))
                {
                    Sub("Stav ("+file+")","súbor neexistuje (zatiaľ nebežalo)");
                    return;
                }
                // If the parsed state is null, every key in StateKeys is shown as "-".
                Dictionary<string,object> state=Json.Parse(System.IO.File.ReadAllText(path,Encoding.UTF8));
                List<string> parts=new List<string>();
                foreach(string key in StateKeys)
                {
                    object value;
                    parts.Add(key+"="+(state!=null && state.TryGetValue(key,out value)?JsonText(value):"-"));
                }
                Sub("Stav ("+file+")",string.Join(" | ",parts.ToArray()));
            }

            private void Logs(string omegaDir)
            {
                // GetFiles throws when the log folder is missing; the whole Logs step then ends as
                // one note.
                string[] all=System.IO.Directory.GetFiles(Paths.LogDir);
                Line("Súbory",all.Length.ToString());
                // Newest with count equal to the file count is used only to sort: every log file
                // is listed, newest first.
                string[] newest=Diagnostics.Newest(all,all.Length);
                foreach(string path in newest)
                {
                    System.IO.FileInfo info=new System.IO.FileInfo(path);
                    summary.AppendLine("  "+info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss")+"  "+
                        info.Length.ToString().PadLeft(12)+"  "+info.Name);
                }

                // For each pattern up to the 3 newest files are copied, each truncated to its last
                // 2 MiB.
                string[] patterns=new string[]{"bridge_*.log","gui_*.log"};
                foreach(string pattern in patterns)
                {
                    string[] latest=Diagnostics.Newest(System.IO.Directory.GetFiles(Paths.LogDir,pattern),3);
                    if(latest.Length==0) notes.Add("logs/"+pattern+": žiadny súbor");
                    foreach(string path in latest)
                        AddFile("log "+System.IO.Path.GetFileName(path),path,"logs/"+System.IO.Path.GetFileName(path),LogTailBytes);
                }

                if(omegaDir==null)
                {
                    notes.Add("logs/AkciaOmega.log: Omega sa nenašla");
                    return;
                }
                // The external action log is copied with the smaller 200 KB tail limit.
                string akcia=System.IO.Path.Combine(omegaDir,"AkciaOmega.log");
                if(System.IO.File.Exists(akcia))
                    AddFile("AkciaOmega.log",akcia,"logs/AkciaOmega.log",SmallTailBytes);
                else
                    notes.Add("logs/AkciaOmega.log: chýba v "+omegaDir);
            }

            private void Config()
            {
                // Configuration files are copied whole; Int64.MaxValue means they are never
                // truncated.
                AddIfExists("config.psd1",Paths.Config,"config/config.psd1");
                AddIfExists("pairings.txt",Paths.PairingsFile,"config/pairings.txt");
                AddIfExists("settings.txt",Paths.SettingsFile,"config/settings.txt");

                string stateDir=System.IO.Path.Combine(Paths.Home,"state");
                // Throws when the state folder does not exist, which ends this step with a note
                // after the three config files have already been handled.
                foreach(string path in System.IO.Directory.GetFiles(stateDir,"pairing_*.json"))
                    AddFile("stav "+System.IO.Path.GetFileName(path),path,"config/state/"+System.IO.Path.GetFileName(path),Int64.MaxValue);
            }

            private void ImportFolders(List<Pairing> pairings)
            {
                for(int i=0;i<pairings.Count;i++)
                {
                    Pairing pairing=pairings[i];
                    // The 1-based index prefix keeps archive folders distinct when two pairings'
                    // OutDir end in the same folder name. Example: the first pairing with OutDir
                    // "C:\Imp\Firm" gets "omega-import/1_Firm", and an empty OutDir gets
                    // "omega-import/1_priecinok".
                    string rel="omega-import/"+(i+1)+"_"+Sanitize(LastSegment(pairing.OutDir));
                    Try("importný priečinok "+pairing.SubjectName,delegate(){ImportFolder(pairing,rel);});
                }
            }

            private void ImportFolder(Pairing pairing,string rel)
            {
                // The archive folder is created first, so the listing file always has a place to
                // go, even when OutDir is not set.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root,rel));
                StringBuilder listing=new StringBuilder();
                listing.AppendLine("Párovanie: "+pairing.SubjectName+" → "+pairing.OmegaFirm);
                if(string.IsNullOrEmpty(pairing.OutDir))
                {
                    listing.AppendLine("OutDir nie je nastavený");
                    System.IO.File.WriteAllText(System.IO.Path.Combine(root,rel,"listing.txt"),listing.ToString(),Utf8Bom);
                    added.Add(rel+"/listing.txt");
                    return;
                }

                // Lists OutDir and then its SPRACOVANE subfolder, separated by a blank line;
                // Listing reports a missing folder instead of failing.
                Listing(listing,pairing.OutDir);
                string protocolDir=System.IO.Path.Combine(pairing.OutDir,"SPRACOVANE");
                listing.AppendLine();
                Listing(listing,protocolDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(root,rel,"listing.txt"),listing.ToString(),Utf8Bom);
                added.Add(rel+"/listing.txt");

                if(System.IO.Directory.Exists(protocolDir))
                {
                    var logs=new List<string>();
                    // The exact extension check is needed because a three-letter search pattern
                    // can also match longer extensions; only files ending in ".log" (any case) are
                    // kept.
                    foreach(string file in System.IO.Directory.GetFiles(protocolDir,"*.LOG"))
                        if(System.IO.Path.GetExtension(file).Equals(".log",StringComparison.OrdinalIgnoreCase))logs.Add(file);
                    // At most the 5 newest protocol logs are copied, each limited to its last 200
                    // KB.
                    foreach(string path in Diagnostics.Newest(logs.ToArray(),5))
                        AddFile("protokol "+System.IO.Path.GetFileName(path),path,
                            rel+"/SPRACOVANE/"+System.IO.Path.GetFileName(path),SmallTailBytes);
                }

                string manual=System.IO.Path.Combine(pairing.OutDir,"_na_rucne_spracovanie.txt");
                if(System.IO.File.Exists(manual))
                    AddFile("_na_rucne_spracovanie.txt",manual,rel+"/_na_rucne_spracovanie.txt",SmallTailBytes);
            }

            /// <summary>
            /// Layout: header and creation time, detected problems, all section text, the archive
            /// contents, then the collection problems. Empty lists print a placeholder so every
            /// block is present.
            /// </summary>
            private void WriteSummary()
            {
                StringBuilder sb=new StringBuilder();
                sb.AppendLine("Elnoza.si KROS Omega konektor – diagnostika");
                sb.AppendLine("Vytvorené: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();

                sb.AppendLine("[Zistené problémy a upozornenia]");
                if(problems.Count==0) sb.AppendLine("  žiadne");
                foreach(string problem in problems) sb.AppendLine("  "+problem);

                sb.Append(summary);

                sb.AppendLine();
                sb.AppendLine("[Obsah archívu]");
                if(added.Count==0) sb.AppendLine("  (len summary.txt)");
                foreach(string item in added) sb.AppendLine("  "+item);

                sb.AppendLine();
                sb.AppendLine("[Problémy pri zbere]");
                if(notes.Count==0) sb.AppendLine("  žiadne");
                foreach(string note in notes) sb.AppendLine("  "+note);

                // summary.txt is written straight into root and is never recorded in added, which
                // is why the archive contents list notes it separately when nothing else was
                // added.
                System.IO.File.WriteAllText(System.IO.Path.Combine(root,"summary.txt"),sb.ToString(),Utf8Bom);
            }

            /// <summary>
            /// Runs one collection step and turns any exception into a note labelled with item, so
            /// later steps still run.
            /// </summary>
            private void Try(string item,Action action)
            {
                try{action();}
                catch(Exception err){notes.Add(item+": chyba – "+err.Message);}
            }

            private void Section(string title)
            {
                summary.AppendLine();
                summary.AppendLine("["+title+"]");
            }

            /// <summary>
            /// Top-level summary entry of the form "label: value".
            /// </summary>
            private void Line(string label,string value)
            {
                summary.AppendLine(label+": "+value);
            }

            /// <summary>
            /// Indented summary entry that sits under a numbered firm or pairing line.
            /// </summary>
            private void Sub(string label,string value)
            {
                summary.AppendLine("     "+label+": "+value);
            }

            /// <summary>
            /// Copies a file whole when it exists. Otherwise the missing archive path is recorded
            /// in the notes.
            /// </summary>
            private void AddIfExists(string item,string src,string rel)
            {
                if(System.IO.File.Exists(src)) AddFile(item,src,rel,Int64.MaxValue);
                else notes.Add(rel+": chýba");
            }

            /// <summary>
            /// Copies src into the archive at rel, which uses '/' separators. It records the copied
            /// size and any truncation in added. Failures go to notes and are not rethrown, so the
            /// caller's Try does not see them.
            /// </summary>
            private void AddFile(string item,string src,string rel,long maxBytes)
            {
                try
                {
                    // Forward slashes are converted to the platform separator so a nested rel like
                    // "logs/x.log" maps to a subfolder of root.
                    string dest=System.IO.Path.Combine(root,rel.Replace('/',System.IO.Path.DirectorySeparatorChar));
                    // Creates intermediate folders such as config/state before the copy.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dest));
                    bool truncated;
                    long copied=Diagnostics.CopyTail(src,dest,maxBytes,out truncated);
                    // Example: a 5 MiB log with maxBytes 2 MiB is recorded as "logs/name (2048 KB,
                    // skrátené na posledných 2048 KB)".
                    added.Add(rel+" ("+Diagnostics.Size(copied)+(truncated?", skrátené na posledných "+Diagnostics.Size(maxBytes):"")+")");
                }
                catch(Exception err)
                {
                    notes.Add(item+": chyba – "+err.Message);
                }
            }
        }
    }
}
