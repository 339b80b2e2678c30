/*
 * Two xUnit tests cover startup. The first shows the main form and checks the status text, that a
 * panel is created only for each listed port, and each panel's grid position. The second loads the
 * shipped TestCases.xml and checks that it uses every case type declared on TestCase. It then
 * checks that a clone of the loaded cases keeps each type and serializes to the same XML.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using FirmUpdate.Common;
using FirmUpdate.Task;
using FirmUpdate.TestCases;
using FirmUpdate.UI;
using Xunit;

namespace FirmUpdate.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormStartsWithOnePanelPerListedPortAtItsSlot()
        {
            // Nested usings dispose in reverse, so the form is disposed before the Line objects it
            // used.
            using (var a = new Line(90))
            using (var b = new Line(91))
            using (var excluded = new Line(92))
            using (var form = new MainForm())
            {
                form.Show();
                // Runs pending window messages so work queued by Show has finished before the
                // asserts read the controls.
                Application.DoEvents();

                Assert.StartsWith("FirmUpdate ", form.Text);
                Assert.Equal("升级成功次数：0", Rig.Field<ToolStripStatusLabel>(form, "toolStripStatusLabel1").Text);
                var panels = Rig.Field<Panel>(form, "panel1").Controls.OfType<W800FwupControl>().ToList();
                Assert.Equal(2, panels.Count);
                var first = panels.Single(p => p.PortName == a.Port);
                var second = panels.Single(p => p.PortName == b.Port);
                // ComsLayout "/dev/ttyUSB90;;/dev/ttyUSB91;/dev/ttyUSB92" in a grid of 2 columns.
                Assert.Equal(new[] { 0, 0, 0 }, new[] { first.LayoutIndex, first.Top, first.Left });
                // Index 2 falls in row 1, column 0 of the two-column grid, which gives Top 200 and
                // Left 0. The empty slot keeps index 1.
                Assert.Equal(new[] { 2, 200, 0 }, new[] { second.LayoutIndex, second.Top, second.Left });
                // The excluded port still counts here, although it gets no panel.
                Assert.Equal(3, second.ComsCount);
                Assert.Equal(17, second.TaskHelper.AllCases.Tests.Count);
            }
        }

        [Fact]
        public void ShippedCasesLoadAndSurviveCloneWithEveryCaseType()
        {
            TaskCases tasks;
            using (var fs = File.OpenRead("TestCases.xml"))
                tasks = (TaskCases)XmlSerializeUtil.Deserialize(typeof(TaskCases), fs);
            var types = typeof(TestCase).GetCustomAttributes<XmlIncludeAttribute>().Select(x => x.Type.Name).OrderBy(n => n);
            // Sorted distinct names must match exactly, so a missing or undeclared case type fails
            // the test.
            Assert.Equal(types, tasks.Tests.Select(t => t.GetType().Name).Distinct().OrderBy(n => n));

            var clone = (TaskCases)tasks.Clone();
            Assert.Equal(tasks.Tests.Select(t => t.GetType()), clone.Tests.Select(t => t.GetType()));
            // Matching serialized XML shows that the clone copies every serialized value, not only
            // each type.
            Assert.Equal(XmlSerializeUtil.Serializer(typeof(TaskCases), tasks), XmlSerializeUtil.Serializer(typeof(TaskCases), clone));
        }
    }
}
