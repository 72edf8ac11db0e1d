using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class EngineTests
    {
        static readonly Encoding Cp1250 = Encoding.GetEncoding(1250);

        [Fact]
        public void Forced_pull_writes_the_export_in_cp1250_and_the_state_and_a_second_run_brings_nothing()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                string outDir = Path.Combine(h.Config, "import");
                h.Pairings(api.Url, "apikey", "", Harness.Line("s1", "Alfa s.r.o.", 30, outDir));
                Vault.SaveKey("wz-demo-key-1");
                Assert.Equal(0, h.Run("/pull", "/force"));
                string file = Directory.GetFiles(outDir).Single();
                Assert.Matches(@"elnoza_s1_\d{8}_\d{6}\.txt$", file);
                var lines = File.ReadAllText(file, Cp1250).Split(new[] { "\r\n" }, StringSplitOptions.None);
                Assert.Equal("R00\tT00", lines[0]);
                Assert.Equal("R01\tOF\tOF2026002\t2026-12-03\tČerešňa, s.r.o.\t46123987\t250.00\t57.50\t307.50", lines[2]);
                Assert.Equal(5, lines.Length);
                var st = h.State("s1");
                Assert.Equal("3 doklady → " + Path.GetFileName(file), Json.Str(st, "lastPullInfo"));
                Assert.Equal("", Json.Str(st, "lastError"));
                Assert.Equal(3, Json.Num(st, "lastDocuments", 0));
                Assert.StartsWith("s1-", Json.Str(st, "lastBatch"));
                Assert.True(DateTime.UtcNow - DateTime.Parse(Json.Str(st, "lastRun")).ToUniversalTime() < TimeSpan.FromMinutes(2));
                Assert.Contains("  INFO   Alfa s.r.o.: 3 doklady → " + Path.GetFileName(file), h.Log("bridge"));
                Assert.Equal(0, h.Run("/pull", "/force"));
                Assert.Single(Directory.GetFiles(outDir));
                Assert.Equal("nič nové na stiahnutie", Json.Str(h.State("s1"), "lastPullInfo"));
            }
        }

        [Fact]
        public void Task_pull_takes_only_due_pairings_after_trying_to_complete_old_ones()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                string omega = h.Omega();
                h.Write("settings.txt", "OmegaDir=" + omega + "\n");
                h.Pairings(api.Url, "apikey", omega, Harness.Line("s1", "Alfa", 30, Path.Combine(h.Config, "a"), "7"), Harness.Line("s2", "Gama", 30, Path.Combine(h.Config, "b")));
                string saved = h.Read("pairings.txt");
                h.Write("state/pairing_s1.json", "{\"lastRun\":\"" + DateTime.UtcNow.AddMinutes(-10).ToString("o") + "\"}");
                h.Write("state/pairing_s2.json", "{\"lastRun\":\"" + DateTime.UtcNow.AddMinutes(-31).ToString("o") + "\"}");
                Vault.SaveKey("wz-demo-key-1");
                Assert.Equal(0, h.Run("/pull"));
                Assert.False(Directory.Exists(Path.Combine(h.Config, "a")));
                Assert.Single(Directory.GetFiles(Path.Combine(h.Config, "b")));
                Assert.Equal("2 doklady", Json.Str(h.State("s2"), "lastPullInfo").Substring(0, 9));
                Assert.Contains("doplnenie databázy firmy do párovaní: v " + omega + " chýba Omega.mdb", h.Log("gui"));
                Assert.Equal(saved, h.Read("pairings.txt"));
            }
        }

        [Fact]
        public void Engine_refreshes_expired_tokens_and_a_revoked_refresh_token_fails_the_pairing()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                h.Pairings(api.Url, "oauth", "", Harness.Line("s3", "Delta", 30, Path.Combine(h.Config, "d")));
                var tokens = SignInTests.BrowserSignIn(OAuth.Discover("", api.Url + "/.well-known/openid-configuration", api.Url));
                Vault.SaveTokens(tokens);
                Assert.Equal(0, h.Run("/pull", "/force"));
                var saved = Vault.LoadTokens();
                Assert.NotEqual(Json.Str(tokens, "refresh_token"), Json.Str(saved, "refresh_token"));
                Assert.Equal(OAuth.ClientId, Json.Str(saved, "client_id"));
                Assert.Equal(Json.Str(saved, "access_token"), OAuth.EnsureAccessToken(saved, m => { }));

                OAuth.RevokeBestEffort(saved);
                saved["expires_at"] = 0;
                Vault.SaveTokens(saved);
                Assert.Equal(1, h.Run("/pull", "/force"));
                Assert.Contains("prihlásenie sa nepodarilo obnoviť", Json.Str(h.State("s3"), "lastError"));
                Assert.Contains("engine skončil s kódom 1: Delta: ", h.Log("gui"));
            }
        }

        [Fact]
        public void Import_moves_hand_imported_files_waits_for_an_open_firm_and_reports_an_unknown_user()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                string omega = h.Omega(), outDir = Path.Combine(h.Config, "imp"), db = Path.Combine(omega, "DATA", "ALFA", "Alfa.mdb");
                File.WriteAllText(db, "");
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "elnoza_s1_20261201_080000.txt"), "R00\tT00\r\n");
                File.WriteAllText(Path.Combine(outDir, "elnoza_s1_20261201_080000.LOG"), "by hand");
                h.Pairings(api.Url, "apikey", omega, Harness.Line("s1", "Alfa", 30, outDir, "1", "nikto", true, "journal", db));
                Vault.SaveKey("wz-demo-key-1");
                Assert.Equal(1, h.Run("/pull", "/force"));
                Assert.Equal(new[] { "elnoza_s1_20261201_080000.LOG", "elnoza_s1_20261201_080000.txt" }, Directory.GetFiles(Path.Combine(outDir, "SPRACOVANE")).Select(Path.GetFileName).OrderBy(n => n));
                string pending = Directory.GetFiles(outDir).Single();
                Assert.Contains("nikto v Omege neexistuje", Json.Str(h.State("s1"), "lastError"));

                h.Pairings(api.Url, "apikey", omega, Harness.Line("s1", "Alfa", 30, outDir, "1", "Správca", true, "journal", db));
                File.WriteAllText(Path.ChangeExtension(db, ".ldb"), "");
                Assert.Equal(0, h.Run("/import"));
                Assert.Equal("čaká: firma FIRMA je v Omege otvorená, import prebehne po jej zatvorení", Json.Str(h.State("s1"), "lastImportInfo"));
                Assert.True(File.Exists(pending));

                File.Delete(Path.ChangeExtension(db, ".ldb"));
                Assert.Equal(0, h.Run("/import"));
                Assert.False(File.Exists(pending));
                Assert.True(File.Exists(Path.Combine(outDir, "SPRACOVANE", Path.GetFileName(Path.ChangeExtension(pending, ".LOG")))));
                var st = h.State("s1");
                Assert.Equal("naimportované súbory: 1 (firma FIRMA)", Json.Str(st, "lastImportInfo"));
                Assert.Equal("", Json.Str(st, "lastError"));
                Assert.NotEqual("", Json.Str(st, "lastImport"));
                Assert.Single(File.ReadAllLines(Path.Combine(omega, "AkciaOmega.log"), Cp1250), l => l.Contains("Import bol úspešne ukončený"));
            }
        }

        [Fact]
        public void Overview_pulls_shows_the_summary_and_state_and_the_timer_imports()
        {
            using (var api = new ApiServer())
            using (var h = new Harness())
            {
                string omega = h.Omega(), manual = Path.Combine(h.Config, "m"), auto = Path.Combine(h.Config, "a");
                h.Write("settings.txt", api.Settings("apikey") + "OmegaDir=" + omega + "\n");
                h.Pairings(api.Url, "apikey", omega, Harness.Line("s1", "Alfa", 30, manual), Harness.Line("s2", "Gama", 30, auto, "1", "Správca", true));
                Vault.SaveKey("wz-demo-key-1");
                var f = h.Form();
                Action tick = () => typeof(MainForm).GetMethod("OverviewTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, null);
                Harness.Click(f, "Stiahnuť a importovať");
                string info = Harness.Info(f);
                Assert.StartsWith("Sťahovanie dokončené bez chýb.\nAlfa: 3 doklady → elnoza_s1_", info);
                Assert.Contains("Gama: 2 doklady → elnoza_s2_", info);
                Assert.Contains("\nimport: naimportované súbory: 1 (firma FIRMA)", info);
                var list = Harness.All<ListView>(f).Single(l => l.Visible);
                Assert.Matches(@"^OK · \d\d\.\d\d\. \d\d:\d\d$", list.Items[0].SubItems[4].Text);
                Assert.Equal("○  Automatika je zastavená  ·  čaká na import do Omegy: 1 súborov – 1 naimportujte v Omege ručne (Firma → Import)",
                    Harness.TaskLine(f));

                File.WriteAllText(Path.Combine(auto, "elnoza_s2_20261201_080000.txt"), "R00\tT00\r\n", Cp1250);
                tick();
                Assert.Equal("Importujem do Omegy…", Harness.Info(f));
                for (int i = 0; i < 300 && Harness.Info(f) == "Importujem do Omegy…"; i++) { System.Threading.Thread.Sleep(100); Application.DoEvents(); }
                Assert.StartsWith("Import do Omegy dokončený.\nGama: import: naimportované súbory: 1 (firma FIRMA)", Harness.Info(f));
                Assert.Empty(Directory.GetFiles(auto, "*.txt"));
                File.WriteAllText(Path.Combine(auto, "elnoza_s2_20261201_090000.txt"), "R00\tT00\r\n", Cp1250);
                tick();
                Assert.Matches(@"čaká na import do Omegy: 2 súborov – ďalší automatický pokus o \d\d:\d\d, alebo kliknite „Stiahnuť a importovať“; 1 naimportujte v Omege ručne \(Firma → Import\)$",
                    Harness.TaskLine(f));

                Vault.SaveKey("wrong");
                Harness.Click(f, "Stiahnuť a importovať");
                Assert.StartsWith("Sťahovanie skončilo s chybou (kód 1).\nAlfa: ", Harness.Info(f));
                Assert.Contains("⚠ elnoza.si odpovedal chybou 401", Harness.Info(f));
                Assert.StartsWith("⚠ elnoza.si odpovedal chybou 401", list.Items[0].ToolTipText);
            }
        }
    }
}
