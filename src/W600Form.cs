/*
 * Shows one W600FwupControl panel for each present serial port named in the ';'-separated
 * ComsLayout setting, placed on a grid by its position in that list, and handles what those panels
 * report back. Panels pull MAC addresses and device IDs from line-based files through callbacks;
 * the cursors into those files (MacIndex, DeviceIdIndex) live on the shared ApplicationParams
 * instance. Calls from other threads are serialized by MacFileMutex and run on the UI thread with
 * Invoke. Panels also get GetNetTestResult, which checks scanned SSID/RSSI pairs against
 * configured ranges. When a panel raises FinishUpdate, the MAC cursor may advance by a block and
 * the result is logged. Load must call LoadParams before RefreshPorts builds the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace FirmUpdate
{
    public partial class W600Form : Form
    {
        private readonly log4net.ILog log = log4net.LogManager.GetLogger("fwupControl");
        /// <summary>
        /// Created signaled, so it acts as a lock. The first WaitOne passes at once, and Set in a
        /// finally lets the next non-UI caller in. MAC and device-ID requests share it, so the two
        /// kinds of request also wait for each other.
        /// </summary>
        AutoResetEvent MacFileMutex;
        /// <summary>
        /// Shared settings: grid layout, file paths and the MacIndex/DeviceIdIndex cursors.
        /// GetMacAddr, GetDeviceId and MoveMacIndex write those cursors back.
        /// </summary>
        ApplicationParams applicationParams;
        /// <summary>
        /// Every MAC that GetMacAddr handed out; RecordUnusedMac treats any line in the block that
        /// is absent here as unused.
        /// </summary>
        List<string> macList = new List<string>();
        /// <summary>
        /// Outcome counters, raised in tbReg_FinishUpdate; only successCnt appears on the status
        /// label.
        /// </summary>
        long successCnt;
        long failCnt;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filepath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retval, int size, string filePath);
        public W600Form()
        {
            InitializeComponent();
            applicationParams = ApplicationParams.GetInstance();
            MacFileMutex = new AutoResetEvent(true);
        }

        /// <summary>
        /// Returns the zero-based slot of portName in ComsLayout, ignoring case, or -1 if it is not
        /// listed. Empty entries keep their slot, so "COM3;;COM5" puts COM5 at 2 and leaves slot 1
        /// as a gap in the grid.
        /// </summary>
        private int GetPortLinePos(string portName)
        {
            int i = 0;
            string layout = applicationParams.ComsLayout;
            string[] comsArr = layout.Split(';');
            foreach (string port in comsArr)
            {
                if (port.ToUpper() == portName.ToUpper())
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Rebuilds the grid from scratch: every panel is stopped and removed, then one is added
        /// for each port the system reports that has a layout slot.
        /// </summary>
        private void RefreshPorts()
        {
            RemoveAllPortLine();
            string[] ports;
            ports = SerialPort.GetPortNames();
            List<string> comList = new List<string>(ports);
            foreach (string port in comList)
            {
                int pos = this.GetPortLinePos(port);
                // A port listed in ExclusiveCom gets no panel even when it has a slot in the
                // layout.
                if (pos >= 0 && !applicationParams.ExclusiveCom.Contains(port))
                {
                    addPortLine(port, pos);
                }
            }
        }

        /// <summary>
        /// Returns the panel whose PortName matches, or null when no panel shows that port.
        /// </summary>
        private W600FwupControl FindFwupControl(string portName)
        {
            W600FwupControl tbControl, find = null;
            int i = 0;
            // Panels are named by layout position, so every position in ComsLayout is looked at and
            // a missing "tbReg" + i (a gap) is skipped.
            while (i < applicationParams.ComsLayout.Split(';').Length)
            {
                tbControl = panel1.Controls.Find("tbReg" + i, true).FirstOrDefault() as W600FwupControl;
                i++;
                if (tbControl == null)
                {
                    continue;
                }
                // Unlike GetPortLinePos, this match is case-sensitive.
                if (tbControl.PortName.Equals(portName))
                {
                    find = tbControl;
                    break;
                }
            }
            return find;
        }

        /// <summary>
        /// When a panel is removed, the ones after it, up to the next gap, move back one name and
        /// one grid cell. The panel is stopped before it is dropped, as in RemoveAllPortLine.
        /// </summary>
        private void removePortLine(string portName)
        {
            // Scrolls to the top first, so that the grid Top values set below land in unscrolled
            // coordinates.
            panel1.VerticalScroll.Value = 0;
            // portName must belong to a panel on screen; otherwise tbControl is null here.
            W600FwupControl tbControl = this.FindFwupControl(portName);
            tbControl.FinishUpdate -= new W600FwupControl.FinishUpdateHandler(tbReg_FinishUpdate);
            // The grid slot is read back from the name, e.g. "tbReg7" gives 7.
            int pos = Int32.Parse(tbControl.Name.Replace("tbReg", ""));
            tbControl.Stop();
            panel1.Controls.Remove(tbControl);
            int i = pos + 1;
            while (true)
            {
                if (panel1.Controls.Find("tbReg" + i, true).Length == 0)
                {
                    break;
                }
                tbControl = panel1.Controls.Find("tbReg" + i, true).First() as W600FwupControl;
                if (tbControl == null)
                {
                    break;
                }
                tbControl.Name = "tbReg" + (i - 1);
                // Same row/column formula as addPortLine. With LineCount 4, tbReg6 becomes tbReg5:
                // Top = (5/4)*ItemHeight = ItemHeight, Left = (5%4)*ItemWidth = ItemWidth.
                tbControl.Top = ((i - 1) / applicationParams.LineCount) * applicationParams.ItemHeight;
                tbControl.Left = ((i - 1) % applicationParams.LineCount) * applicationParams.ItemWidth;
                i++;
            }
        }


        private void RemoveAllPortLine()
        {
            panel1.VerticalScroll.Value = 0;
            int cnt = panel1.Controls.Count;
            // Walks backwards because Remove shifts the indexes of the controls after the removed
            // one.
            for (int i = cnt - 1; i >= 0; i--)
            {
                W600FwupControl tbControl = panel1.Controls[i] as W600FwupControl;
                if (tbControl != null)
                {
                    // Each panel is stopped before it leaves the panel collection.
                    tbControl.Stop();
                    panel1.Controls.Remove(tbControl);
                }
            }
        }

        /// <summary>
        /// 获取网络测试结果
        /// </summary>
        /// <returns>0 表示测试成功 1表示测试失败</returns>
        private int GetNetTestResult(List<string> ssids, List<int> rssis, out List<int> resultRssis)
        {
            List<int> rssiMinList = new List<int>();
            List<int> rssiMaxList = new List<int>();
            int rssiMin = 0;
            int rssiMax = 100;
            int matchCnt = 0;
            int apcount = applicationParams.ApCount;
            // Stays null unless at least one SSID matches, so callers get null rather than an
            // empty list on no match.
            resultRssis = null;
            if(!String.IsNullOrEmpty(applicationParams.RssiRange))
            {
                // Each entry is "min~max" and must contain '~'. Either end may be left empty:
                // "-70~-30;~-40" gives ranges [-70,-30] and [-100,-40].
                string[] rssiRangeArr = applicationParams.RssiRange.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach(string rssiItem in rssiRangeArr)
                {
                    string[] rssiArr = rssiItem.Split('~');
                    if (!String.IsNullOrEmpty(rssiArr[0]))
                    {
                        rssiMin = Int32.Parse(rssiArr[0]);
                    }
                    else
                    {
                        rssiMin = -100;
                    }
                    if (!String.IsNullOrEmpty(rssiArr[1]))
                    {
                        rssiMax = Int32.Parse(rssiArr[1]);
                    }
                    else
                    {
                        rssiMax = 0;
                    }
                    rssiMinList.Add(rssiMin);
                    rssiMaxList.Add(rssiMax);
                }
            }
            // When ApCount is 0 or less, the required count comes from SsidList itself, empty
            // entries not counted. Example: "a;b;" and "a;b" both need 2 matches.
            if (apcount <= 0 && !String.IsNullOrEmpty(applicationParams.SsidList))
            {
                apcount = applicationParams.SsidList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Count();
            }
            if (!String.IsNullOrEmpty(applicationParams.SsidList))
            {
                string[] ssidLst = applicationParams.SsidList.Split(new char[] { ';' },StringSplitOptions.RemoveEmptyEntries);
                int i = 0;
                foreach (string ssidItem in ssidLst)
                {
                    int j = 0;
                    // The SSID at position i uses range i. An SSID past the end of RssiRange gets
                    // -100~0, the same as a range with both ends left empty.
                    rssiMin = i < rssiMinList.Count ? rssiMinList[i] : -100;
                    rssiMax = i < rssiMaxList.Count ? rssiMaxList[i] : 0;

                    // ssids and rssis are parallel lists, and j indexes both. The SSID name match
                    // is case-sensitive and the range is inclusive. If the first entry with that
                    // name is out of range, a later entry with the same name can still match.
                    foreach (string str in ssids)
                    {
                        if (ssidItem.Equals(str) && rssis[j] >= rssiMin && rssis[j] <= rssiMax)
                        {
                            if (resultRssis == null)
                            {
                                resultRssis = new List<int>();
                            }
                            resultRssis.Add(rssis[j]);
                            matchCnt++;
                            // Each configured SSID counts at most once, however often it appears
                            // in the scan.
                            break;
                        }
                        j++;
                    }
                    i++;
                }
            }
            // For example, SsidList "a;b" with ApCount 0 needs 2 matches, so matching only "a"
            // returns 1. With an empty SsidList and ApCount 0, 0 < 0 is false and the result is 0.
            if (matchCnt < apcount)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Counts only the non-empty layout entries ("COM3;;COM5" gives 2). This count is the block
        /// size by which the MAC cursor moves in sorted mode.
        /// </summary>
        private int GetComsCount()
        {
            string layout = applicationParams.ComsLayout;
            string[] comsArr = layout.Split(';');
            int comsCount = 0;
            foreach (string port in comsArr)
            {
                if (string.IsNullOrEmpty(port)) continue;
                comsCount++;
            }
            return comsCount;
        }

        private bool ListIgnoreCaseContains(List<string> lst, string str)
        {
            foreach (string item in lst)
            {
                if (item.ToUpper() == str.ToUpper())
                {
                    return true;
                }
            }
            return false;
        }

        private void RecordUnusedMac()
        {
            StreamReader sr = null;
            int readIdx = 0;
            int comsCount = GetComsCount();
            int macIndex = applicationParams.MacIndex;
            string line = null;
            try
            {
                sr = new StreamReader(applicationParams.MacFilePath);
                while ((line = sr.ReadLine()) != null)
                {
                    // Reading stops at MacIndex, so lines of the new block are never reported.
                    if (readIdx >= macIndex)
                    {
                        break;
                    }
                    if (readIdx >= (macIndex - comsCount))
                    {
                        if (!this.ListIgnoreCaseContains(macList, line))
                        {
                            LogHelper.macUnusedInfo(line);
                        }
                    }
                    readIdx++;
                }
            }
            catch (Exception err)
            {
                // A read error is only logged, and the caller goes on.
                log.Error(err.Message);
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }

        private bool MoveMacIndex(string mac)
        {
            StreamReader sr = null;
            int readIdx = 0;
            int comsCount = GetComsCount();
            int macIndex = applicationParams.MacIndex;
            string line = null;
            // Outside sorted mode GetMacAddr has already advanced the cursor per address, so there
            // is nothing to move here.
            if (applicationParams.WriteMacAlways != 1 || applicationParams.SortEnable != 1)
            {
                return false;
            }
            try
            {
                sr = new StreamReader(applicationParams.MacFilePath);
                while ((line = sr.ReadLine()) != null)
                {
                    if (readIdx >= (macIndex + comsCount))
                    {
                        break;
                    }
                    if (readIdx >= macIndex && line.ToUpper() == mac.ToUpper())
                    {
                        macIndex = macIndex + comsCount;
                        applicationParams.MacIndex = macIndex;
                        return true;
                    }
                    readIdx++;
                }
            }
            catch (Exception err)
            {
                log.Error(err.Message);
            }
            finally
            {
                if(sr != null)
                {
                    sr.Close();
                }
                
            }
            return false;
        }

        /// <summary>
        /// Returns the line at DeviceIdIndex (zero-based) and moves the cursor on by one, so each
        /// ID is given out once. idx is used only in the log.
        /// </summary>
        private string GetDeviceId(int idx)
        {
            string readLine = "";
            int i = 0;
            int deviceIdIndex = applicationParams.DeviceIdIndex;
            if (!String.IsNullOrEmpty(applicationParams.DeviceIdFilePath))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(applicationParams.DeviceIdFilePath);
                    while ((readLine = sr.ReadLine()) != null)
                    {
                        // The post-increment compares the current line's index before counting it,
                        // so the loop breaks holding line number deviceIdIndex.
                        if (i++ == deviceIdIndex)
                        {
                            break;
                        }
                    }
                    // A file too short (readLine is null) or an empty line at that index both
                    // count as exhausted; the cursor does not move and "" is returned.
                    if (String.IsNullOrEmpty(readLine))
                    {
                        readLine = "";
                        MessageBox.Show("Has no more DeviceId!");
                    }
                    else
                    {
                        deviceIdIndex++;
                        applicationParams.DeviceIdIndex = deviceIdIndex;
                    }
                }
                catch (FileNotFoundException fnfe)
                {
                    log.Error(fnfe.Message);
                    MessageBox.Show("DeviceId file not Found!");
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }

            }
            if (!String.IsNullOrEmpty(readLine))
            {
                log.Info("LayoutIndex " + idx + " get DeviceId: " + readLine);
            }
            return readLine;
        }

        /// <summary>
        /// From a worker thread, takes MacFileMutex and runs GetDeviceId on the UI thread with
        /// Invoke, so the message box and cursor update happen there. On the UI thread it calls
        /// GetDeviceId directly, without the mutex.
        /// </summary>
        private string GetDevIdUIFun(int idx)
        {
            string devId = "";
            if (this.InvokeRequired)
            {
                MacFileMutex.WaitOne();
                try
                {
                    W600FwupControl.GetMacAddrDelegate macDelegate = new W600FwupControl.GetMacAddrDelegate(this.GetDeviceId);
                    object obj = this.Invoke(macDelegate, new object[] { idx});
                    if (obj != null)
                    {
                        devId = obj.ToString();
                    }
                }
                finally
                {
                    MacFileMutex.Set();
                }
            }
            else
            {
                devId = this.GetDeviceId(idx);

            }
            return devId;
        }

        /// <summary>
        /// Returns a MAC line in one of two modes, chosen by the check at 556.
        /// </summary>
        private string GetMacAddr(int idx)
        {
            string readLine = "";
            int i = 0;
            int macIndex = applicationParams.MacIndex;
            if (!String.IsNullOrEmpty(applicationParams.MacFilePath))
            {
                StreamReader sr = null;
                try
                {
                    sr = new StreamReader(applicationParams.MacFilePath);
                    if (idx >= 0 && applicationParams.WriteMacAlways == 1 && applicationParams.SortEnable == 1)
                    {
                        while ((readLine = sr.ReadLine()) != null)
                        {
                            if (i++ == (macIndex + idx))
                            {
                                break;
                            }
                        }
                        sr.Close();
                        if (String.IsNullOrEmpty(readLine))
                        {
                            readLine = "";
                            MessageBox.Show("Has no more MAC address!");
                        }
                    }
                    else
                    {
                        // Sequential mode: take line MacIndex and advance the cursor by one, so
                        // each address is used once whichever panel asks.
                        while ((readLine = sr.ReadLine()) != null)
                        {
                            if (i++ == macIndex)
                            {
                                break;
                            }
                        }
                        // As in GetDeviceId, the end of the file or an empty line means no address
                        // left; the cursor does not move in that case.
                        if (String.IsNullOrEmpty(readLine))
                        {
                            readLine = "";
                            MessageBox.Show("Has no more MAC address!");
                        }
                        else
                        {
                            macIndex++;
                            applicationParams.MacIndex = macIndex;
                        }
                    }
                }
                catch (FileNotFoundException fnfe)
                {
                    log.Error(fnfe.Message);
                    MessageBox.Show("Mac file not Found!");
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }

            }
            if (!String.IsNullOrEmpty(readLine))
            {
                log.Info("LayoutIndex " + idx + " get Mac: " + readLine);
                // Recorded so that RecordUnusedMac can tell which block lines were actually used.
                macList.Add(readLine);
            }
            return readLine;
        }

        /// <summary>
        /// Same thread handling as GetDevIdUIFun: a worker thread waits on MacFileMutex and runs
        /// GetMacAddr with Invoke; the UI thread calls it directly.
        /// </summary>
        private string GetMacAddrUIFun(int idx)
        {
            string macAddr = "";
            if (this.InvokeRequired)
            {
                MacFileMutex.WaitOne();
                try
                {
                    W600FwupControl.GetMacAddrDelegate macDelegate = new W600FwupControl.GetMacAddrDelegate(this.GetMacAddr);
                    object obj = this.Invoke(macDelegate, new object[] { idx});
                    if (obj != null)
                    {
                        macAddr = obj.ToString();
                    }
                }
                finally
                {
                    MacFileMutex.Set();
                }
            }
            else
            {
                macAddr = this.GetMacAddr(idx);

            }
            return macAddr;
        }

        /// <summary>
        /// Places a panel at grid slot i: row i / LineCount, column i % LineCount. With LineCount
        /// 4, slot 6 is row 1, column 2. The panel is 20 px smaller than its cell, which leaves a
        /// margin.
        /// </summary>
        private void addPortLine(string portName, int i)
        {
            W600FwupControl tbControl = new W600FwupControl();
            tbControl.Top = (i / applicationParams.LineCount) * applicationParams.ItemHeight;
            tbControl.Left = (i % applicationParams.LineCount) * applicationParams.ItemWidth;
            tbControl.Width = applicationParams.ItemWidth - 20;
            tbControl.Height = applicationParams.ItemHeight - 20;
            // FindFwupControl and removePortLine find the panel by this slot name.
            tbControl.Name = "tbReg" + i;
            tbControl.PortName = portName;
            tbControl.GetNetTestResult = this.GetNetTestResult;
            tbControl.LayoutIndex = i;
            if (!String.IsNullOrEmpty(applicationParams.Gain))
            {
                tbControl.Gain = applicationParams.Gain;
            }
            // The MAC and device-ID callbacks are set only when their file path is configured.
            if (!String.IsNullOrEmpty(applicationParams.MacFilePath))
            {
                tbControl.GetMacAddrFunc = this.GetMacAddrUIFun;
            }
            if (!String.IsNullOrEmpty(applicationParams.DeviceIdFilePath))
            {
                tbControl.GetDeviceIdFunc = this.GetDevIdUIFun;
            }
            // Removing before adding keeps exactly one subscription; on a new control the removal
            // does nothing.
            tbControl.FinishUpdate -= new W600FwupControl.FinishUpdateHandler(tbReg_FinishUpdate);
            tbControl.FinishUpdate += new W600FwupControl.FinishUpdateHandler(tbReg_FinishUpdate);
            panel1.Controls.Add(tbControl);
        }

        /// <summary>
        /// Handles one finished panel. When neither MAC is known, nothing is counted or logged.
        /// </summary>
        private void tbReg_FinishUpdate(Object sender, bool macWritten, ErrType err, UpdateResult updateResult)
        {
            if (String.IsNullOrEmpty(updateResult.OldMAC) && String.IsNullOrEmpty(updateResult.NewMAC))
            {
                return;
            }
            try
            {
                // Short-circuit order: MoveMacIndex runs only if a MAC was written, and the
                // unused-MAC report runs only if the block actually moved.
                if(macWritten && MoveMacIndex(updateResult.NewMAC))
                {
                    RecordUnusedMac();
                }
                if (err == ErrType.Err_None)
                {
                    successCnt++;
                    LogHelper.csvInfo(String.Format("{0},{1},{2}", updateResult.OldMAC, updateResult.NewMAC, updateResult.result));
                }
                else
                {
                    // A failed run gets a CSV row only when the old MAC is known; failCnt is
                    // raised either way.
                    if (!String.IsNullOrEmpty(updateResult.OldMAC))
                    {
                        LogHelper.csvInfo(String.Format("{0},{1},{2}", updateResult.OldMAC, updateResult.NewMAC, updateResult.result));
                    }
                    failCnt++;
                }
                toolStripStatusLabel1.Text = "升级成功次数：" + successCnt;
            }
            catch (Exception err2)
            {
                log.Error(err2.Message);
                log.Error(err2.StackTrace);
            }

        }

        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            RefreshPorts();
        }

        /// <summary>
        /// LoadParams must come first, because RefreshPorts and addPortLine read the layout, grid
        /// sizes and file paths from applicationParams.
        /// </summary>
        private void W600Form_Load(object sender, EventArgs e)
        {
            this.Text = "FirmUpdate " + Application.ProductVersion;
            applicationParams.LoadParams();
            RefreshPorts();
            toolStripStatusLabel1.Text = "升级成功次数：" + successCnt;
        }

        /// <summary>
        /// Checks every panel; other controls in panel1 are skipped by the as-cast.
        /// </summary>
        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            int cnt = panel1.Controls.Count;
            for (int i = cnt - 1; i >= 0; i--)
            {
                W600FwupControl tbControl = panel1.Controls[i] as W600FwupControl;
                if (tbControl != null)
                {
                    tbControl.Checked = true;
                }
            }
        }

        /// <summary>
        /// Clears the check on every panel, the opposite of toolStripButton2_Click.
        /// </summary>
        private void toolStripButton3_Click(object sender, EventArgs e)
        {
            int cnt = panel1.Controls.Count;
            for (int i = cnt - 1; i >= 0; i--)
            {
                W600FwupControl tbControl = panel1.Controls[i] as W600FwupControl;
                if (tbControl != null)
                {
                    tbControl.Checked = false;
                }
            }
        }

        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            // Opens TestConfigForm modally with this form as owner, so the grid is blocked until
            // it closes.
            TestConfigForm configForm = new TestConfigForm();
            configForm.ShowDialog(this);
        }
    }
}
