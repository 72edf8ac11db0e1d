/*
 * Checks what the program does at start: which wizard page opens, depending on whether pairings
 * exist; the /selftest report; and taking over a scheduled task registered for another path. The
 * last test creates that task through schtasks.exe in Process, so the form's start-up finds a
 * foreign command to replace.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class StartTests
    {
        [Fact]
        public void Without_a_pairing_the_wizard_opens_at_sign_in_and_with_one_at_the_overview()
        {
            using (var h = new Harness())
            {
                var f = h.Form();
                // With no pairings the form opens at sign-in: the button is visible, nobody is
                // signed in, and no Omega directory is found.
                Assert.True(Harness.Find<Button>(f, "Prihlásiť sa cez elnoza.si").Visible);
                Assert.Equal("Neprihlásený.", Harness.Find<Label>(f, "Neprihlásený").Text);
                Assert.Equal("Omega sa nenašla – vyberte jej priečinok (obsahuje Intro.exe)", Harness.Find<Label>(f, "Omega sa nenašla").Text);
            }
            using (var h = new Harness())
            {
                h.Write("pairings.txt", Harness.Line("s1", "Firma s.r.o.", 30) + "\n");
                var f = h.Form();
                Assert.False(Harness.Find<Button>(f, "Prihlásiť sa cez elnoza.si").Visible);
                var list = Harness.All<ListView>(f).Single(l => l.Visible);
                Assert.Equal("Firma s.r.o.", list.Items[0].Text);
                // The fifth column shows a pairing that has never run.
                Assert.Equal("zatiaľ nebežalo", list.Items[0].SubItems[4].Text);
            }
        }

        [Fact]
        public void Selftest_reports_logo_pairings_and_the_task()
        {
            using (var h = new Harness())
            {
                h.Write("pairings.txt", Harness.Line("s1", "A", 30) + "\n" + Harness.Line("s2", "B", 15) + "\n");
                // The task is registered first, so the self-test reports TaskExists=True.
                Assert.Equal(0, Scheduler.Register(15));
                Assert.Equal(0, h.Run("/selftest"));
                var lines = File.ReadAllLines(Path.Combine(h.Home, "selftest.txt"));
                // Each line is key=value, and the keys must come in exactly this order, ending
                // with the OK line.
                Assert.Equal(new[] { "Home", "Bridge extracted", "Module extracted", "HasKey", "HasTokens", "Pairings", "TaskExists",
                    "Logo", "OmegaDir", "OmegaRunning", "selftest OK" }, lines.Select(l => l.Split('=')[0]));
                Assert.Contains("Home=" + h.Home, lines);
                Assert.Contains("Bridge extracted=True", lines);
                Assert.Contains("Module extracted=True", lines);
                Assert.Contains("Pairings=2", lines);
                Assert.Contains("TaskExists=True", lines);
                Assert.Contains("Logo=True", lines);
            }
        }

        [Fact]
        public void Start_adopts_a_task_of_another_copy_of_the_program()
        {
            using (var h = new Harness())
            {
                h.Write("pairings.txt", Harness.Line("s1", "A", 60) + "\n");
                // Registers a 60-minute task that runs another copy's executable with /pull.
                Assert.Equal(0, Process("/Create /SC MINUTE /MO 60 /TN OblaFen /TR \"'/old copy/WellaZa.exe' /pull\" /F"));
                Assert.Equal("/old copy/WellaZa.exe", Scheduler.CurrentCommand());
                var f = h.Form();
                // Opening the form rewrites the command to this assembly, keeps the 60-minute
                // interval and says so in a label.
                Assert.Equal(typeof(MainForm).Assembly.Location, Scheduler.CurrentCommand());
                Assert.Contains("<Interval>PT60M</Interval>", h.Task());
                Assert.StartsWith("Naplánovaná úloha odteraz spúšťa tento program", Harness.All<Label>(f).First(l => l.Text.StartsWith("Naplánovaná")).Text);
            }
        }

        /// <summary>
        /// Runs schtasks.exe without the shell and returns its exit code, which the test expects to
        /// be 0.
        /// </summary>
        static int Process(string args)
        {
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
