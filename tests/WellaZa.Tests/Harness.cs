using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaZa.Tests
{
    /// <summary>A fresh Home (XDG_CONFIG_HOME in a temporary folder), stubs/ first on PATH, and the program
    /// as a person or the task runs it.</summary>
    internal class Harness : IDisposable
    {
        public static readonly string Root = FindRoot();
        static readonly string Keys = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wz-mono-keys")).FullName;
        public readonly string Config;
        MainForm form;

        public Harness()
        {
            Config = Path.Combine(Path.GetTempPath(), "wz-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(Config);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            // Mono keeps the user's DPAPI keys under XDG_CONFIG_HOME/.mono and this process keeps the first
            // folder it used; the engine's DPAPI helper must find the same keys, so every Home shares them.
            Process.Start("ln", "-s \"" + Keys + "\" \"" + Path.Combine(Config, ".mono") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            string stubs = Path.Combine(Root, "stubs");
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + Path.Combine(Root, ".tools") + ":" + path);
        }

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }

        public string Home => Paths.Home;

        /// <summary>A copy of the Omega stand-in (stubs/omega), so its AkciaOmega.log stays the test's own.</summary>
        public string Omega()
        {
            string dir = Path.Combine(Config, "Omega");
            foreach (var src in Directory.GetFiles(Path.Combine(Root, "stubs", "omega"), "*", SearchOption.AllDirectories))
            {
                string dest = dir + src.Substring(Path.Combine(Root, "stubs", "omega").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(src, dest);
            }
            return dir;
        }

        public void Write(string name, string text) => File.WriteAllText(Path.Combine(Home, name), text, Encoding.UTF8);

        public string Read(string name) => File.ReadAllText(Path.Combine(Home, name), Encoding.UTF8);

        /// <summary>A pairings.txt line in Pairing.ToLine's order.</summary>
        public static string Line(string id, string name, int minutes, string outDir = "out", string firmId = "", string user = "", bool auto = false, string mode = "journal", string db = "")
            => string.Join("\t", id, name, "FIRMA", outDir, minutes.ToString(), "1", "1", "", firmId, user, auto ? "1" : "0", mode, db);

        /// <summary>pairings.txt and config.psd1 as the program writes them.</summary>
        public void Pairings(string api, string mode, string omegaDir, params string[] lines)
        {
            var list = lines.Select(Pairing.FromLine).ToList();
            Pairing.SaveAll(list);
            ConfigWriter.Write(api, "/api/connector/omega/v1", mode, api + "/oauth/token", OAuth.ClientId, omegaDir, true, false, list);
        }

        public Dictionary<string, object> State(string id) => Json.Parse(Read("state/pairing_" + id + ".json"));

        public string Log(string prefix) => File.ReadAllText(Directory.GetFiles(Paths.LogDir, prefix + "_*.log").Single());

        /// <summary>MainForm as Program.Main starts it: engine extracted, brand loaded.</summary>
        public MainForm Form()
        {
            Paths.EnsureEngine();
            Brand.Init();
            form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control
            => All<T>(root).First(c => c.Text.StartsWith(text));

        /// <summary>The overview's task line (● running, ○ stopped).</summary>
        public static string TaskLine(Control root) => All<Label>(root).First(l => l.Text.StartsWith("●") || l.Text.StartsWith("○")).Text;

        /// <summary>The visible message box of the form's current page.</summary>
        public static string Info(Control root) => All<InfoBox>(root).Where(b => b.Visible && b.Parent.Visible).Select(b => b.Text).FirstOrDefault() ?? "";

        public static void Click(Control root, string text)
        {
            var c = All<Control>(root).First(x => x.Text == text && (x is ButtonBase || x is LinkLabel));
            if (c is LinkLabel link)
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            else ((Button)c).PerformClick();
            Application.DoEvents();
        }

        /// <summary>Runs WellaZa.exe with mono in Home, as start.sh and the task do; returns the exit code.</summary>
        public int Run(params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + string.Join(" ", args))
            { UseShellExecute = false, WorkingDirectory = Home, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>What the Explorer stand-in was asked to open (it runs on its own, so wait for it).</summary>
        public string Explorer()
        {
            string log = Path.Combine(Config, "explorer.log");
            for (int i = 0; i < 50 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            return File.ReadAllText(log).Trim();
        }

        /// <summary>The task the schtasks stand-in keeps, or null.</summary>
        public string Task()
        {
            string f = Path.Combine(Config, "schtasks", Scheduler.TaskName + ".xml");
            return File.Exists(f) ? File.ReadAllText(f) : null;
        }

        /// <summary>Reads config.psd1 by the rules of its layout: 'quoted' strings with doubled quotes,
        /// $true/$false and bare numbers; the pairings as a list of tables.</summary>
        public Dictionary<string, object> Psd1()
        {
            string text = File.ReadAllText(Paths.Config);
            Assert.StartsWith("\uFEFF@{", text);
            var value = @"(?<k>\w+) = (?:'(?<s>(?:[^']|'')*)'|(?<v>\$true|\$false|\d+))";
            Func<string, Dictionary<string, object>> table = t =>
            {
                var d = new Dictionary<string, object>();
                foreach (Match m in Regex.Matches(t, value))
                    d[m.Groups["k"].Value] = m.Groups["s"].Success ? (object)m.Groups["s"].Value.Replace("''", "'")
                        : m.Groups["v"].Value == "$true" ? true : m.Groups["v"].Value == "$false" ? (object)false : long.Parse(m.Groups["v"].Value);
                return d;
            };
            int at = text.IndexOf("Pairings = @(");
            Assert.True(at > 0);
            var result = table(text.Substring(0, at));
            result["Pairings"] = Regex.Matches(text.Substring(at), @"@\{ (.*) \}").Cast<Match>().Select(m => table(m.Groups[1].Value)).ToList();
            return result;
        }

        public void Dispose()
        {
            if (form != null) { form.Close(); form.Dispose(); Application.DoEvents(); }
        }
    }
}
