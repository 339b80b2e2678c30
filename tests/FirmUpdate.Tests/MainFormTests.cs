using System.IO;
using System.Linq;
using System.Windows.Forms;
using FirmUpdate.Common;
using FirmUpdate.Task;
using FirmUpdate.TestCases;
using FirmUpdate.UI;
using Xunit;

namespace FirmUpdate.Tests
{
    /// <summary>
    /// MainForm around the passes, with the shipped TestCases.xml on the two ports the test config
    /// lists (/dev/ttyUSB90 and /dev/ttyUSB91).
    /// </summary>
    public class MainFormTests
    {
        public MainFormTests()
        {
            foreach (var used in Directory.GetFiles("data", "*.backup").Concat(Directory.GetFiles("data", "*.ln")))
                File.Delete(used);
        }

        /// <summary>A line whose module sees the access point the shipped Wi-Fi case scans for.</summary>
        private static Line Jig(int n)
        {
            var line = new Line(n);
            // Matches the access point the shipped Wi-Fi case scans for; the password is given as
            // well.
            line.Module.AccessPoints.Add(new ModuleStub.AccessPoint { Ssid = "FactoryAP", Rssi = -45, Password = "12345678" });
            return line;
        }

        private static MainForm Show()
        {
            var form = new MainForm();
            form.Show();
            // One event pump lets the shown form build its panels before Panels looks for them.
            Application.DoEvents();
            return form;
        }

        private static W800FwupControl[] Panels(MainForm form)
        {
            // The panels are the W800FwupControl children of the private panel1 container.
            return Rig.Field<Panel>(form, "panel1").Controls.OfType<W800FwupControl>().ToArray();
        }

        private static void Click(MainForm form, string button)
        {
            Rig.Field<ToolStripButton>(form, button).PerformClick();
        }

        private static string Status(MainForm form)
        {
            return Rig.Field<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text;
        }

        private static string[] Csv()
        {
            // A missing file counts as zero lines, so a first run takes before as 0.
            return File.Exists("logs/results.csv") ? File.ReadAllLines("logs/results.csv") : new string[0];
        }

        [Fact]
        public void SelectAllStartsEveryPanelsLoopAndDeselectAllStopsIt()
        {
            using (var a = Jig(90))
            using (var b = Jig(91))
            using (var form = Show())
            {
                Click(form, "toolStripButton2");
                // Selecting all both checks each panel and starts its loop at once.
                Assert.All(Panels(form), p => Assert.True(p.Checked && p.IsBusy));
                // Both modules are flashed by their panel's pass.
                Assert.True(Rig.WaitFor(() => a.Module.Mac != "FFFFFFFFFFFF" && b.Module.Mac != "FFFFFFFFFFFF", 20000));

                Click(form, "toolStripButton3");
                // After deselecting, each loop must finish its current pass before IsBusy clears.
                // Only then are Checked and IsEnable both false.
                Assert.True(Rig.WaitFor(() => Panels(form).All(p => !p.IsBusy), 20000));
                Assert.All(Panels(form), p => Assert.False(p.Checked || p.IsEnable));
            }
        }

        [Fact]
        public void APassThatWritesAMacCountsOneSuccessAndWritesItsCsvLine()
        {
            using (var a = Jig(90))
            using (var form = Show())
            {
                int before = Csv().Length;
                Panels(form).Single().Checked = true;
                Assert.True(Rig.WaitFor(() => Status(form) == "升级成功次数：1", 30000));
                Click(form, "toolStripButton3");
                Assert.True(Rig.WaitFor(() => !Panels(form).Single().IsBusy, 20000));

                // The CSV line holds the blank old MAC, the newly written MAC and True. A
                // byte-order mark is trimmed because it can lead the file.
                Assert.Equal(new[] { "FFFFFFFFFFFF," + a.Module.Mac + ",True" }, Csv().Skip(before).Select(l => l.Trim('\uFEFF')));
                Assert.Equal("升级成功次数：1", Status(form));
            }
        }

        [Fact]
        public void AFailedPassAddsNoSuccess()
        {
            using (var a = Jig(90))
            using (var form = Show())
            {
                int before = Csv().Length;
                // The WR_MAC fault makes the MAC write fail, so the test waits for a CSV line
                // rather than a count.
                a.Module.Faults.Add("WR_MAC");
                Panels(form).Single().Checked = true;
                Assert.True(Rig.WaitFor(() => Csv().Length > before, 30000));
                Click(form, "toolStripButton3");
                Assert.True(Rig.WaitFor(() => !Panels(form).Single().IsBusy, 20000));

                Assert.EndsWith(",False", Csv().Skip(before).Single());
                Assert.Equal("升级成功次数：0", Status(form));
            }
        }

        [Fact]
        public void TheSettingsDialogSavesTheCasesForTheNextStart()
        {
            // The shipped file is restored in finally, so later tests see the original cases even
            // if this one fails.
            string saved = File.ReadAllText("TestCases.xml");
            try
            {
                using (var form = Show())
                {
                    // This is a Windows Forms timer, so its ticks run on the UI thread inside the
                    // modal dialog's message loop. That is needed because Click on
                    // toolStripButton4 blocks until the dialog closes. Stopping on the first find
                    // makes the edit and the save happen once.
                    var timer = new Timer { Interval = 200 };
                    timer.Tick += (s, e) =>
                    {
                        var dialog = Application.OpenForms.OfType<TestConfigForm>().FirstOrDefault();
                        if (dialog == null)
                            return;
                        timer.Stop();
                        var grid = (PropertyGrid)dialog.Controls.Find("propertyGrid1", false).Single();
                        ((CCCModeTestCase)grid.SelectedObject).RetryTimes = 7;
                        ((Button)dialog.Controls.Find("btnSave", false).Single()).PerformClick();
                    };
                    timer.Start();
                    Click(form, "toolStripButton4");
                    timer.Dispose();
                }

                using (var form = Show())
                {
                    // The saved XML is read directly, independent of the second form.
                    var cases = (TaskCases)XmlSerializeUtil.Deserialize(typeof(TaskCases), File.ReadAllText("TestCases.xml"));
                    // The shipped file's first case is a CCCModeTestCase.
                    Assert.Equal(7, ((CCCModeTestCase)cases.Tests[0]).RetryTimes);
                }
            }
            finally
            {
                File.WriteAllText("TestCases.xml", saved);
            }
        }
    }
}
