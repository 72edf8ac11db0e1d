/*
 * Checks the overview page's buttons on a form built from pairings written beforehand: starting
 * and stopping the scheduled task, removing pairings, and opening the log folder. The task
 * definition is read back through the harness. Its interval is the smallest interval among the
 * pairings, and removing the last pairing also removes the task.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WellaZa.Tests
{
    public class OverviewTests
    {
        [Fact]
        public void Toggle_registers_the_task_with_the_smallest_interval_and_stops_it()
        {
            using (var h = new Harness())
            {
                // The pairings run at 60 and 15 minutes, so the task must use 15.
                h.Write("pairings.txt", Harness.Line("s1", "A", 60) + "\n" + Harness.Line("s2", "B", 15) + "\n");
                var f = h.Form();
                Assert.StartsWith("○  Automatika je zastavená", Harness.TaskLine(f));
                Harness.Click(f, "Zastaviť / spustiť automatiku");
                string task = h.Task();
                Assert.Contains("<Interval>PT15M</Interval>", task);
                // The task runs the program with /pull, and its command is the assembly under
                // test.
                Assert.Contains("<Arguments>/pull</Arguments>", task);
                Assert.Equal(typeof(MainForm).Assembly.Location, Scheduler.CurrentCommand());
                Assert.Equal("●  Automatika beží (kým je prihlásený " + Environment.MachineName + "\\" + Environment.UserName + ")", Harness.TaskLine(f), ignoreCase: true);
                Assert.Equal("Automatika spustená (každých 15 min).", Harness.Info(f));
                Harness.Click(f, "Zastaviť / spustiť automatiku");
                Assert.Null(h.Task());
                Assert.StartsWith("○  Automatika je zastavená", Harness.TaskLine(f));
                Assert.StartsWith("Automatika zastavená.", Harness.Info(f));
            }
        }

        [Fact]
        public void Remove_takes_the_selected_pairing_out_and_the_last_one_stops_the_task()
        {
            using (var h = new Harness())
            {
                h.Write("pairings.txt", Harness.Line("s1", "A", 60) + "\n" + Harness.Line("s2", "B", 15) + "\n");
                var f = h.Form();
                Harness.Click(f, "Zastaviť / spustiť automatiku");
                // Nothing is selected yet, so removal is refused with a prompt.
                Harness.Click(f, "Odstrániť vybrané");
                Assert.Equal("Vyberte párovanie v zozname.", Harness.Info(f));
                var list = Harness.All<ListView>(f).Single(l => l.Visible);
                list.Items[0].Selected = true;
                Harness.Click(f, "Odstrániť vybrané");
                Assert.Equal("Párovanie odstránené: A", Harness.Info(f));
                // Both pairings.txt and config.psd1 must drop the removed s1.
                Assert.Equal(new[] { "s2" }, Pairing.LoadAll().Select(p => p.SubjectId));
                Assert.Equal(new[] { "s2" }, ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>)h.Psd1()["Pairings"]).Select(p => p["SubjectId"]));
                // One pairing remains, so the task stays registered.
                Assert.NotNull(h.Task());
                list.Items[0].Selected = true;
                Harness.Click(f, "Odstrániť vybrané");
                Assert.Empty(Pairing.LoadAll());
                // Removing the last pairing also unregisters the task.
                Assert.Null(h.Task());
                Harness.Click(f, "Zastaviť / spustiť automatiku");
                // With no pairings left, the toggle refuses to start the task.
                Assert.Equal("Najprv pridajte aspoň jedno párovanie.", Harness.Info(f));
            }
        }

        [Fact]
        public void Open_logs_hands_the_logs_folder_to_explorer()
        {
            using (var h = new Harness())
            {
                h.Write("pairings.txt", Harness.Line("s1", "A", 60) + "\n");
                var f = h.Form();
                Harness.Click(f, "Otvoriť logy");
                // The log folder is opened in Explorer.
                Assert.Equal("explorer: " + Paths.LogDir, h.Explorer());
            }
        }
    }
}
