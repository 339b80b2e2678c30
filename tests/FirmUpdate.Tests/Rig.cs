using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FirmUpdate.Common;
using FirmUpdate.Task;
using FirmUpdate.UI;
using Module = ModuleStub.Module;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmUpdate.Tests
{
    /// <summary>
    /// One serial line: a socat pty pair linked as /dev/ttyUSB&lt;n&gt; for the program, with a module
    /// stand-in on the other end. The tests run with stubs/bin/libptyioctl.so in LD_PRELOAD.
    /// </summary>
    public sealed class Line : IDisposable
    {
        public readonly string Port;
        public readonly Module Module;
        private readonly Process socat;

        public Line(int n)
        {
            Port = "/dev/ttyUSB" + n;
            string dir = "/tmp/firmupdate-tests";
            Directory.CreateDirectory(dir);
            string stubEnd = dir + "/module" + n;
            File.Delete(Port);
            File.Delete(stubEnd);
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + stubEnd) { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(stubEnd)); i++)
                Thread.Sleep(50);
            Module = new Module(stubEnd);
            try
            {
                Module.Start();
            }
            catch
            {
                socat.Kill();
                throw;
            }
        }

        public void Dispose()
        {
            Module.Dispose();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Port);
        }
    }

    /// <summary>
    /// A panel built as MainForm builds it, in a shown form on the test's thread, so that its
    /// Invoke calls run there. RunPass runs the case list once, as one turn of the panel's loop.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly W800FwupControl Panel;
        public ErrType? Finished;
        public UpdateResult FinishedResult;

        public Rig(Line line, string cases, int slot = 0, int count = 1)
        {
            Panel = new W800FwupControl(Load(cases));
            Panel.PortName = line.Port;
            Panel.LayoutIndex = slot;
            Panel.ComsCount = count;
            Panel.FinishUpdate += (s, err, r) => { Finished = err; FinishedResult = r; };
            Form.Controls.Add(Panel);
            Form.Show();
            Application.DoEvents();
            Panel.SerialPort.ReadTimeout = 1000;
        }

        public static TaskCases Load(string cases)
        {
            return (TaskCases)XmlSerializeUtil.Deserialize(typeof(TaskCases),
                "<AllTests xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><TestCases>" + cases + "</TestCases></AllTests>");
        }

        public int RunPass()
        {
            Panel.IsEnable = true;
            return Panel.TaskHelper.DoTest();
        }

        public W800ResultRect Result
        {
            get { return Panel.Controls.OfType<W800ResultRect>().First(); }
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Pumps the UI thread until the condition holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public void Dispose()
        {
            Panel.IsEnable = false;
            Form.Close();
            Form.Dispose();
        }
    }
}
