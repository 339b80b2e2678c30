/*
 * Main window that builds one W800FwupControl per serial port and tallies their results. On load
 * it reads the application parameters, deserializes the TaskCases XML, and adds a control for each
 * port that is present on the machine, appears in ComsLayout and is not in ExclusiveCom. Each
 * control is placed in a grid by its ComsLayout position. Each control's FinishUpdate event feeds
 * the success and failure counters and a CSV log. The toolbar checks or unchecks every control, or
 * opens the test configuration dialog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using log4net;
using System.Threading;
using System.Timers;
using System.Diagnostics;
using FirmUpdate;
using FirmUpdate.Common;
using System.IO;
using FirmUpdate.Task;
using FirmUpdate.TestCases;
using System.Runtime.InteropServices;
using System.IO.Ports;

namespace FirmUpdate.UI
{
    public partial class MainForm : Form
    {
        private ILog log = LogManager.GetLogger("fwupControl");
        private AutoResetEvent MacFileMutex;

        private ApplicationParams applicationParams;
        List<string> macList = new List<string>();
        //record the number of success
        private long successCnt;
        private long failCnt;
        public MainForm()
        {
            InitializeComponent();
            applicationParams = ApplicationParams.GetInstance();
            MacFileMutex = new AutoResetEvent(true);
        }

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filepath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
                 string key, string def, StringBuilder retval,
            int size, string filePath);

        /// <summary>
        /// Returns the zero-based index of portName in the ';'-separated ComsLayout, ignoring case,
        /// or -1 when absent. Empty entries still take a position, so in "COM3;;COM5" COM5 is at 2.
        /// </summary>
        private int GetPortLinePos(string portName)
        {
            int i = 0;
            string[] ss = applicationParams.ComsLayout.Split(';');
            foreach (string s in ss)
            {
                if (s.ToUpper() == portName.ToUpper())
                    return i;
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Only ports both returned by SerialPort.GetPortNames and listed in ComsLayout get a
        /// control; a layout entry with no attached port leaves its grid cell empty.
        /// </summary>
        private void RefreshPorts(TaskCases taskCases)
        {
            int comcnt = GetComsCount();
            string[] portNames = SerialPort.GetPortNames();
            List<string> coms = new List<string>(portNames);
            foreach (string com in coms)
            {
                int i = GetPortLinePos(com);
                if (i >= 0)
                {
                    if (!applicationParams.ExclusiveCom.Contains(com))
                        addPortLine(com, i, comcnt, taskCases);
                }
            }
        }

        /// <summary>
        /// Counts only non-empty entries, so "COM3;;COM5" gives 2 even though COM5 sits at position
        /// 2.
        /// </summary>
        private int GetComsCount()
        {
            string[] ss = applicationParams.ComsLayout.Split(';');
            int i = 0;
            foreach (string s in ss)
            {
                if (!string.IsNullOrEmpty(s))
                   i++;
            }
            return i;
        }

        private bool ListIgnoreCaseContains(List<string> lst, string str)
        {
            foreach (string s in lst)
            {
                if (s.ToUpper() == str.ToUpper())
                    return true;
            }
            return false;
        }

        private void ShowMessageBox(string msg)
        {
            MessageBox.Show(msg);
        }

        /// <summary>
        /// When called off the UI thread, Invoke shows the box on the UI thread and blocks the
        /// caller until it is dismissed.
        /// </summary>
        private void ShowMessageBoxUIFun(string msg)
        {
            if (this.InvokeRequired)
            {
                W800FwupControl.ShowMsgBoxDelegate Invokeobj = new W800FwupControl.ShowMsgBoxDelegate(ShowMessageBox);
                object[] objects = new object[1];
                objects[0] = msg;
                this.Invoke(Invokeobj, objects);
            }
            else
                ShowMessageBox(msg);
        }

        /// <summary>
        /// Places the control in a grid of LineCount columns: with LineCount 4, ItemWidth 200 and
        /// ItemHeight 150, index 5 lands at row 1, column 1, so Top is 150 and Left is 200. Each
        /// control is 20 pixels smaller than its cell to leave a gap, and LineCount must be
        /// nonzero.
        /// </summary>
        private void addPortLine(string portName, int i, int comCnt, TaskCases taskCases)
        {
            W800FwupControl ctl = new W800FwupControl(taskCases);
            ctl.Top = i / applicationParams.LineCount * applicationParams.ItemHeight;
            ctl.Left = i % applicationParams.LineCount * applicationParams.ItemWidth;
            ctl.Width = applicationParams.ItemWidth - 20;
            ctl.Height = applicationParams.ItemHeight - 20;
            ctl.Name = "tbReg" + i;
            ctl.PortName = portName;
            ctl.LayoutIndex = i;
            ctl.ComsCount = comCnt;
            ctl.ShowMessageBox = new W800FwupControl.ShowMsgBoxDelegate(ShowMessageBoxUIFun);
            // Removing the handler before adding it keeps it attached at most once.
            ctl.FinishUpdate -= new W800FwupControl.FinishUpdateHandler(tbReg_FinishUpdate);
            ctl.FinishUpdate += new W800FwupControl.FinishUpdateHandler(tbReg_FinishUpdate);

            this.panel1.Controls.Add(ctl);
        }

        /// <summary>
        /// Updates the counters and the CSV log when a control finishes. A non-null result with
        /// both MACs empty is ignored entirely, while a null result is still counted. Successes log
        /// a row whenever a result exists, failures log one only when OldMAC is set, and exceptions
        /// are logged and swallowed.
        /// </summary>
        private void tbReg_FinishUpdate(object sender, ErrType err,UpdateResult updateResult)
        {
            if (updateResult != null)
            {
                if (string.IsNullOrEmpty(updateResult.OldMAC)
                    && string.IsNullOrEmpty(updateResult.NewMAC))
                    return;
            }
                
            try
            {
                if (err == ErrType.ErrNo)
                {
                    successCnt++;
                    //csv log
                    if (updateResult!=null)
                    {
                        LogHelper.csvInfo(string.Format("{0},{1},{2}",updateResult.OldMAC,updateResult.NewMAC,updateResult.result));
                    }
                }
                else
                {
                    //csv log

                    if (updateResult != null && !string.IsNullOrEmpty(updateResult.OldMAC))
                    {
                        LogHelper.csvInfo(string.Format("{0},{1},{2}", updateResult.OldMAC, updateResult.NewMAC, updateResult.result));
                    }
                    
                    failCnt++;
                }
                // Only the success count is shown.
                this.toolStripStatusLabel1.Text = "升级成功次数：" + successCnt;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            this.Text = "FirmUpdate " + Application.ProductVersion;
            // Parameters must be loaded before TestCaseConfigFile is read below.
            applicationParams.LoadParams();

            //load test cases
            TaskCases tasks = null;

            try
            {
                // Any open or parse error closes the window after a message, and the using block
                // disposes the stream.
                using (FileStream fs = new FileStream(applicationParams.TestCaseConfigFile, FileMode.Open))
                {
                    object obj = XmlSerializeUtil.Deserialize(typeof(TaskCases), fs);
                    if (obj != null)
                        tasks = obj as TaskCases;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to Read Test Cases xml!");
                log.Error(ex.Message, ex);
                this.Close();
                return;
            }
            // A deserialized object that is not a TaskCases also closes the window.
            if (tasks == null)
            {
                MessageBox.Show("Fail to parse tasks xml!");
                this.Close();
                return;
            }
            RefreshPorts(tasks);
            toolStripStatusLabel1.Text = "升级成功次数：" + successCnt;
        }

        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            int cnt = this.panel1.Controls.Count;
            // Walks all panel children and skips any that are not a W800FwupControl.
            for (int i = cnt - 1; i >= 0; i--)
            {
                W800FwupControl test = this.panel1.Controls[i] as W800FwupControl;
                if (test != null)
                    test.Checked = true;
            }
        }

        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            int cnt = this.panel1.Controls.Count;
            for (int i = cnt - 1; i >= 0; i--)
            {
                W800FwupControl test = this.panel1.Controls[i] as W800FwupControl;
                if (test != null)
                    test.Checked = false;
            }
        }

        /// <summary>
        /// Shows TestConfigForm modally and disposes it after it closes; this handler does not
        /// reload the task cases or rebuild the port controls.
        /// </summary>
        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            using (TestConfigForm m = new TestConfigForm())
                m.ShowDialog(this);
        }
    }
}
