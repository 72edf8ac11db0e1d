/*
 * Drives the wizard's Omega step and the diagnostics button end to end, then checks the files, the
 * scheduled task and the messages these actions leave behind. The first test uses a local API
 * server and the Omega directory the harness creates. It walks through the refusal of an already
 * paired subject, an empty firm and an invoice mode with no direction, then saves a new pairing
 * and checks pairings.txt, config.psd1, settings and the task interval together. The second test
 * calls OmegaInstall.VerifyUser directly, and the third polls the form until it reports the
 * diagnostics zip, then opens that zip.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class OmegaTests
    {
        [Fact]
        public void Step3_offers_the_DATA_firms_checks_the_inputs_and_saves_the_pairing()
        {
            // The usings dispose in reverse order: the harness first, then the API server.
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                string omega = h.Omega();
                // Settings in API-key mode point at the local server and preset the Omega
                // directory and user that step 3 is expected to show.
                h.Write("settings.txt", api.Settings("apikey") + "OmegaDir=" + omega + "\nOmegaUser=uctovnik@example.sk\n");
                // s1 is already paired at 120 minutes, so choosing it again later must be refused.
                h.Write("pairings.txt", Harness.Line("s1", "Alfa s.r.o.", 120) + "\n");
                // A stored key lets the subject list load without any browser sign-in.
                Vault.SaveKey("wz-demo-key-1");
                var f = h.Form();
                // Adding a subject and continuing with the preselected first subject (s1) lands on
                // step 3.
                Harness.Click(f, "Pridať ďalší subjekt");
                Harness.Click(f, "Pokračovať");
                Assert.Equal("Omega: " + omega, Harness.Find<Label>(f, "Omega: ").Text);
                // The firm box is found by its content rather than a name: it lists ALFA then GAMA
                // and preselects ALFA.
                var firm = Harness.All<ComboBox>(f).First(c => c.Items.Contains("ALFA"));
                Assert.Equal(new object[] { "ALFA", "GAMA" }, firm.Items.Cast<object>());
                Assert.Equal("ALFA", firm.Text);
                Assert.Equal("uctovnik@example.sk", Harness.All<ComboBox>(f).Single(c => c.Text.Contains("@")).Text);
                // With s1 still selected, saving must stop at the already-paired check.
                Harness.Click(f, "Uložiť a spustiť");
                Assert.StartsWith("Subjekt „Alfa s.r.o.“ už je spárovaný.", Harness.Info(f));

                // Goes back to the list and picks the second subject, s2, which is not yet paired.
                Harness.Click(f, "Späť");
                Harness.All<ListView>(f).Single(l => l.Visible).Items[1].Selected = true;
                Harness.Click(f, "Pokračovať");
                // An empty firm text is refused with its own message.
                firm.Text = "";
                Harness.Click(f, "Uložiť a spustiť");
                Assert.Equal("Vyberte alebo napíšte firmu v Omege.", Harness.Info(f));
                firm.SelectedIndex = 1;
                // Invoice mode with both directions unticked must be refused.
                Harness.Find<RadioButton>(f, "Faktúry do Fakturácie").Checked = true;
                Harness.Find<CheckBox>(f, "Odoslané faktúry").Checked = false;
                Harness.Find<CheckBox>(f, "Došlé faktúry").Checked = false;
                Harness.Click(f, "Uložiť a spustiť");
                Assert.Equal("Vyberte aspoň odoslané alebo došlé faktúry.", Harness.Info(f));
                Harness.Find<CheckBox>(f, "Došlé faktúry").Checked = true;
                // The user address is typed, then the firm is switched away and back; the saved
                // row below still expects the typed address, so the switch must not overwrite it.
                Harness.All<ComboBox>(f).Single(c => c.Text.Contains("@")).Text = "nový@gama.sk";
                firm.SelectedIndex = 0;
                firm.SelectedIndex = 1;
                // Index 0 of the interval box is the 15-minute choice, which appears as "15" in
                // the saved row and PT15M in the task.
                Harness.All<ComboBox>(f).Single(c => c.Items.Contains("každých 15 minút")).SelectedIndex = 0;
                // Only the incoming box is ticked, so the summary says "došlé". The folder is
                // C:\OmegaImport plus the firm code GAMA.
                Assert.Equal("Zhrnutie:  Gama účtovníctvo s.r.o.  →  GAMA,  každých 15 min,  došlé.  Priečinok: C:\\OmegaImport\\GAMA",
                    Harness.Find<Label>(f, "Zhrnutie:").Text);
                Harness.Click(f, "Uložiť a spustiť");

                // The s1 line is kept unchanged and s2 is appended as tab-separated fields: id,
                // name, firm, folder, minutes, flags, the typed user and the mode "invoices".
                Assert.Equal(Harness.Line("s1", "Alfa s.r.o.", 120) + "\n" + string.Join("\t", "s2", "Gama účtovníctvo s.r.o.", "GAMA",
                    Path.Combine("C:\\OmegaImport", "GAMA"), "15", "0", "1", "", "", "nový@gama.sk", "0", "invoices", "") + "\n", h.Read("pairings.txt"));
                // config.psd1 lists both pairings in file order, and OmegaDir lands in both psd1
                // and settings.
                Assert.Equal(new[] { "s1", "s2" }, ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)h.Psd1()["Pairings"]).Select(p => p["SubjectId"]));
                Assert.Equal(omega, h.Psd1()["OmegaDir"]);
                Assert.Equal(omega, Settings.Load()["OmegaDir"]);
                // The task interval follows the smallest interval among the pairings: 15 beats
                // 120.
                Assert.Contains("<Interval>PT15M</Interval>", h.Task());
                var list = Harness.All<ListView>(f).Single(l => l.Visible);
                // The overview row shows the name, firm, interval, a mode label and a not-yet-run
                // status.
                Assert.Equal("Gama účtovníctvo s.r.o.|GAMA|každých 15 min|faktúry DF|zatiaľ nebežalo",
                    string.Join("|", list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
                Assert.StartsWith("Párovanie uložené a automatika beží (každých 15 min).", Harness.Info(f));
            }
        }

        [Fact]
        public void Verify_user_runs_Intro_and_judges_the_AkciaOmega_log()
        {
            using (var h = new Harness())
            {
                string omega = h.Omega();
                // An empty database file under DATA\ALFA is enough for the checks run here.
                string db = Path.Combine(omega, "DATA", "ALFA", "Alfa.mdb");
                File.WriteAllText(db, "");
                // The boolean argument, when true, lets verification pass even while the lock file
                // exists (see the last assertion).
                Assert.Equal(OmegaProbeStatus.Ok, OmegaInstall.VerifyUser(omega, "1", db, "Alfa", "správca", false, 20000).Status);
                // An unknown user yields InvalidUser, and the reason appears in AkciaOmega.log,
                // read in code page 1250.
                var bad = OmegaInstall.VerifyUser(omega, "1", db, "Alfa", "nikto", false, 20000);
                Assert.Equal(OmegaProbeStatus.InvalidUser, bad.Status);
                Assert.Contains("Neexistujúci užívateľ nikto", File.ReadAllText(Path.Combine(omega, "AkciaOmega.log"), Encoding.GetEncoding(1250)));
                // An empty firm id and a blank user are each refused with their own message.
                Assert.Equal("Firma nemá ID z Omega.mdb, používateľa nemožno overiť.", OmegaInstall.VerifyUser(omega, "", db, "Alfa", "Správca", false, 20000).Message);
                Assert.Equal("Zadajte používateľa Omegy.", OmegaInstall.VerifyUser(omega, "1", db, "Alfa", " ", false, 20000).Message);
                // A .ldb file beside the database marks the firm as open, which gives OmegaRunning
                // unless the boolean argument is true.
                File.WriteAllText(Path.ChangeExtension(db, ".ldb"), "");
                var open = OmegaInstall.VerifyUser(omega, "1", db, "Alfa", "Správca", false, 20000);
                Assert.Equal(OmegaProbeStatus.OmegaRunning, open.Status);
                Assert.Equal("Firma Alfa je v Omege otvorená, zatvorte ju (alebo prepnite na inú firmu) a uložte znova.", open.Message);
                Assert.Equal(OmegaProbeStatus.Ok, OmegaInstall.VerifyUser(omega, "1", db, "Alfa", "Správca", true, 20000).Status);
            }
        }

        [Fact]
        public void Diagnostics_zip_holds_the_summary_configuration_and_logs_and_goes_to_explorer()
        {
            using (var h = new Harness())
            {
                string omega = h.Omega();
                // A log in the Omega directory is expected in the zip as logs/AkciaOmega.log.
                File.WriteAllText(Path.Combine(omega, "AkciaOmega.log"), "import\r\n");
                h.Write("settings.txt", "OmegaDir=" + omega + "\n");
                // This pairing carries auto import, a user and a database path, so the summary can
                // report the database and the import folder.
                h.Write("pairings.txt", Harness.Line("s1", "Alfa s.r.o.", 30, "imp", "1", "Správca", true, "journal", Path.Combine(omega, "DATA", "ALFA", "Alfa.mdb")) + "\n");
                File.WriteAllText(Path.Combine(Paths.LogDir, "gui_20261213.log"), "x\n");
                var f = h.Form();
                // Starting the automation registers the task, which the summary then reports as
                // registered.
                Harness.Click(f, "Zastaviť / spustiť automatiku");
                Harness.Click(f, "Diagnostika");
                // Diagnostics finish asynchronously, so the loop polls up to 300 times at 100 ms
                // (about 30 s). It pumps messages so the form can update its info line.
                for (int i = 0; i < 300 && !Harness.Info(f).StartsWith("Diagnostika je uložená"); i++) { System.Threading.Thread.Sleep(100); Application.DoEvents(); }
                string info = Harness.Info(f);
                // The zip path is the info text between the fixed prefix and the " – " separator.
                string zip = info.Substring("Diagnostika je uložená: ".Length, info.IndexOf(" – ") - "Diagnostika je uložená: ".Length);
                // Explorer is asked to open with the new zip selected.
                Assert.Equal("explorer: /select," + zip, h.Explorer());
                using (var archive = ZipFile.OpenRead(zip))
                {
                    var names = archive.Entries.Select(e => e.FullName).ToList();
                    foreach (var name in new[] { "summary.txt", "config/config.psd1", "config/pairings.txt", "config/settings.txt", "logs/gui_20261213.log", "logs/AkciaOmega.log" })
                        Assert.Contains(name, names);
                    string summary = new StreamReader(archive.GetEntry("summary.txt").Open()).ReadToEnd();
                    foreach (var part in new[] { "OmegaDir", omega, "Intro.exe", "Alfa s.r.o. (s1)", "Alfa.mdb", "Importný priečinok", "Zaregistrovaná" })
                        Assert.Contains(part, summary);
                }
                // The archive is closed by this point, so the file can be deleted.
                File.Delete(zip);
            }
        }
    }
}
