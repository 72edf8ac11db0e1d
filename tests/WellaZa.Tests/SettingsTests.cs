/*
 * Ticking either advanced check box takes effect at once, with no save button. Settings hold the
 * values as "0"/"1" strings, while config.psd1 holds real booleans. The same rewrite must carry
 * the pairing from pairings.txt into psd1 with its fields intact.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Advanced_check_boxes_save_the_settings_and_rewrite_config_psd1()
        {
            using (var h = new Harness())
            {
                // The apostrophe in the subject name checks quoting when psd1 is written.
                h.Write("pairings.txt", Harness.Line("s1", "Peter's s.r.o.", 30, "C:\\OmegaImport\\FIRMA", "12", "Správca", true, "invoices") + "\n");
                var f = h.Form();
                Harness.Find<CheckBox>(f, "Po importe spustiť prepočty").Checked = false;
                Harness.Find<CheckBox>(f, "Importovať aj keď je cieľová firma").Checked = true;
                // The values are read back right after the clicks, so each change must already be
                // saved.
                var settings = Settings.Load();
                Assert.Equal("0", settings["AutoImportPrepocty"]);
                Assert.Equal("1", settings["AutoImportWhileOpen"]);
                var cfg = h.Psd1();
                Assert.Equal(false, cfg["AutoImportPrepocty"]);
                Assert.Equal(true, cfg["AutoImportWhileOpen"]);
                Assert.Equal("https://api.elnoza.si", cfg["Api"]);
                Assert.Equal("oauth", cfg["Mode"]);
                Assert.Equal("oblafen", cfg["ClientId"]);
                var p = ((List<Dictionary<string, object>>)cfg["Pairings"])[0];
                Assert.Equal("s1", p["SubjectId"]);
                Assert.Equal("Peter's s.r.o.", p["SubjectName"]);
                Assert.Equal("C:\\OmegaImport\\FIRMA", p["OutDir"]);
                // Whole numbers come back from psd1 as long, hence 30L.
                Assert.Equal(30L, p["EveryMinutes"]);
                Assert.Equal(true, p["AutoImport"]);
                Assert.Equal("invoices", p["Mode"]);
                Assert.Equal("Správca", p["OmegaUser"]);
            }
        }
    }
}
