/*
 * Drives one serial port through a flash-and-test cycle for one device after another, shown by a
 * checkbox, a progress bar and a result panel. Checking the box starts a background thread that,
 * while enabled, runs resetWork again and again. resetWork waits for the device's handshake byte,
 * matches the baud rate, writes gain, MAC and device ID as configured, sends the chosen firmware
 * file in 1024-byte STX blocks and checks that the device comes back. When no handshake arrives,
 * it falls back to AT commands at 115200 baud for the MAC, the device ID and the Wi-Fi tests. AT
 * replies come in through _workingObject_DataReceived, which fills err, lastErr and rcvAllData and
 * then signals autoEvent; each AT step clears the receive buffer, sends, and waits on that event
 * with a timeout. Results go back to the UI thread with Invoke and leave the control through the
 * FinishUpdate event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using log4net;
using System.IO.Ports;
using System.Linq;

namespace FirmUpdate
{
    public partial class W600FwupControl : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Raised through FinishUpdate after each resetWork run; the bool slot is filled with
        /// whether a new MAC was written.
        /// </summary>
        public delegate void FinishUpdateHandler(object sender, bool isReset, ErrType err, UpdateResult updateResult);

        /// <summary>
        /// Signature of backgroundWorker_RunWorkerCompleted, so the worker thread can Invoke it on
        /// the UI thread.
        /// </summary>
        public delegate void FinishWorkDelegate(object sender, RunWorkerCompletedEventArgs e, ErrType err, bool macWritten);

        /// <summary>
        /// Signature shared by backgroundWorker_ProgressChanged and UpdateProgressInfo, both
        /// invoked from the worker thread.
        /// </summary>
        public delegate void UpdateProgressDelegate(object sender, ProgressChangedEventArgs e);

        /// <summary>
        /// Receives the SSIDs and RSSIs parsed from a scan; NetTest counts a return of 0 as a pass,
        /// and resultRssis is shown in the result panel.
        /// </summary>
        public delegate int GetNetTestResultDelegate(List<string> ssidList, List<int> rssiList, out List<int> resultRssis);

        /// <summary>
        /// Supplies a MAC or device ID for a slot; the binary path passes LayoutIndex for MACs, the
        /// AT path passes -1, and device IDs always use LayoutIndex.
        /// </summary>
        public delegate string GetMacAddrDelegate(int idx);

        /// <summary>
        /// Optional; when null, NetTest always reports failure.
        /// </summary>
        public GetNetTestResultDelegate GetNetTestResult;

        /// <summary>
        /// Optional; when null, no MAC is written, even when the device's MAC is blank.
        /// </summary>
        public GetMacAddrDelegate GetMacAddrFunc;

        /// <summary>
        /// Optional; when null, device IDs are neither read nor written.
        /// </summary>
        public GetMacAddrDelegate GetDeviceIdFunc;

        /// <summary>
        /// Framing bytes for the block transfer and the device handshake: STX opens a 1024-byte
        /// block, EOT ends the file, ACK and NAK accept or reject, and a pair of CAN bytes aborts.
        /// </summary>
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte CAN = 0x18;
        private const byte NAK = 0x15;
        /// <summary>
        /// Marks the end of the data in a short last block.
        /// </summary>
        private const byte CTRLZ = 0x1A;
        private const byte ESC = 0x1B;
        private const int MAX_ERR_CNT = 5;

        /// <summary>
        /// Worker thread running backgroundWorker_DoWork; Start refuses to create another while
        /// this one is alive.
        /// </summary>
        private Thread currentTimeThread;

        private ILog log = LogManager.GetLogger("fwupControl");

        /// <summary>
        /// Shared by every AT and binary exchange in this control and handed to w800RomUtils; its
        /// baud rate changes during a run and is set back to 115200 in resetWork's finally block.
        /// </summary>
        private SerialPortInterface _workingObject = new SerialPortInterface();

        /// <summary>
        /// Set by _workingObject_DataReceived when a complete reply lacks +OK, and also by
        /// resetWork on failures; callers clear it before sending and check it after autoEvent
        /// fires.
        /// </summary>
        private bool err;
        /// <summary>
        /// Numeric code from the last +ERR= reply; wifiTest retries the scan only when this is -8.
        /// </summary>
        private int lastErr;

        /// <summary>
        /// Signalled once per complete AT reply; it resets itself, so each WaitOne consumes one
        /// reply.
        /// </summary>
        private AutoResetEvent autoEvent;

        private string version = "";

        private int pos;
        /// <summary>
        /// Firmware path to send, set by readMacAddr from the device's signature to FlsFilePath or
        /// ImgFilePath; resetWork compares it with FlsFilePath to choose how to confirm the
        /// restart.
        /// </summary>
        private string fileName;
        private string fileBurnName;

        /// <summary>
        /// True from Start until backgroundWorker_RunWorkerCompleted runs on the UI thread; the
        /// worker thread may keep looping after it is cleared.
        /// </summary>
        private bool isBusy;

        /// <summary>
        /// When false, backgroundWorker_DoWork only sleeps; the checkbox always starts with true.
        /// </summary>
        private bool isReset;

        private bool isEnable;              // flag to decide whether run the serial port background control loop

        /// <summary>
        /// Text collected from DataReceived chunks until a reply ends with a blank line.
        /// </summary>
        private String rcvData = "";
        /// <summary>
        /// Last complete reply, cut to start at +OK or +ERR= when either is present; the parsers
        /// skip its first four characters, the +OK prefix and the character after it.
        /// </summary>
        private String rcvAllData = "";

        /// <summary>
        /// Bytes from the Gain setter; when not null, they are written to the device before the MAC
        /// step and read back for comparison.
        /// </summary>
        private byte[] gain;

        /// <summary>
        /// Shares _workingObject; used only to reset the device after a FlsFilePath transfer.
        /// </summary>
        private W800RomUtils w800RomUtils = new W800RomUtils();

        /// <summary>
        /// Shared settings: file paths, baud rates, test type, SSID and password lists, and the
        /// device-ID length and location.
        /// </summary>
        private ApplicationParams applicationParams;

        /// <summary>
        /// When true and not in reset mode, UpdateProgressInfo adds 102400 to the progress maximum.
        /// </summary>
        private bool joinNetTest = true;

        /// <summary>
        /// Slot index passed to GetMacAddrFunc and GetDeviceIdFunc.
        /// </summary>
        public int LayoutIndex { get; set; }

        /// <summary>
        /// Result panel for status, MAC, device ID and RSSI results; added in the constructor
        /// rather than in the designer.
        /// </summary>
        W600ResultRect resultRect1 = new W600ResultRect();

        /// <summary>
        /// Builds the controls, places the result panel, sets the port to 115200 baud with 8 data
        /// bits, one stop bit and no handshake, and hooks up the reply parser.
        /// </summary>
        public W600FwupControl()
        {
            InitializeComponent();

            applicationParams = ApplicationParams.GetInstance();
            // 
            // resultRect1
            // 
            this.SuspendLayout();
            // The panel starts 20 pixels down, below the checkbox, and leaves 16 pixels at the
            // bottom for the progress bar; at the designer height of 46 that gives 46 - 20 - 16 =
            // 10 pixels, and the anchors let it grow.
            this.resultRect1.Location = new System.Drawing.Point(0, 20);
            this.resultRect1.Size = new System.Drawing.Size(this.Width, this.Height - 20 - 16);
            this.resultRect1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.Controls.Add(this.resultRect1);
            this.ResumeLayout(false);
            this.PerformLayout();

            // init the variables for serial port operation.
            _workingObject.BaudRate = 115200;
            _workingObject.DataBits = 8;
            _workingObject.Handshake = Handshake.None;
            _workingObject.StopBits = StopBits.One;


            ////先取消注册这个delegate，然后重新注册
            _workingObject.DataReceived -= new dataReceived(_workingObject_DataReceived);
            // Removing the handler first keeps it from being attached twice, which would append
            // every received chunk to rcvData twice.
            _workingObject.DataReceived += new dataReceived(_workingObject_DataReceived);

            // Uses the same port object, so resetSystem reaches the device at whatever baud rate
            // resetWork has set.
            w800RomUtils.WorkingObject = _workingObject;
            // Starts unsignalled, so the first WaitOne waits for a real reply.
            autoEvent = new AutoResetEvent(false);
        }

        ~W600FwupControl()
        {
            // Only the non-UI part of Stop: the controls may already be finalized here.
            IsEnable = false;
        }

        //向外报告更新完成。
        public event FinishUpdateHandler FinishUpdate;
        /// <summary>
        /// The second argument carries macWritten, though the delegate names it isReset; with no
        /// subscriber, a line goes to the console instead.
        /// </summary>
        protected virtual void OnFinishUpdate(object sender, bool macWritten, ErrType err, UpdateResult updateResult)
        {
            if (FinishUpdate != null)
                FinishUpdate(sender, macWritten, err, updateResult);
            else
                Console.WriteLine("Event fired!");
        }

        /// <summary>
        /// Write-only; read only by UpdateProgressInfo.
        /// </summary>
        public bool JoinNetTest
        {
            set
            {
                this.joinNetTest = value;
            }
        }

        /// <summary>
        /// 固件版本号
        /// </summary>
        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        /// <summary>
        /// 串口名称
        /// </summary>
        public string PortName
        {
            get
            {
                return lbl.Text;
            }
            // The checkbox caption doubles as the port name: the setter updates both, and the
            // getter reads the caption back.
            set
            {
                lbl.Text = value;
                _workingObject.PortName = value;
            }
        }
        /// <summary>
        /// 是否选中
        /// </summary>
        public bool Checked
        {
            get
            {
                return lbl.Checked;
            }
            set
            {
                lbl.Checked = value;
            }
        }
        /// <summary>
        /// Gain参数
        /// </summary>
        public string Gain
        {
            // Parses a comma-separated hex list with optional 0x prefixes, e.g. "0x1A, 2b" gives
            // {0x1A, 0x2B}; a value above 0xFF keeps only its low byte, and a non-hex entry throws
            // FormatException.
            set
            {
                var str = value;
                var strs = str.Split(',');
                var count = strs.Count();
                gain = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    gain[i] = (byte)Convert.ToInt32(strs[i].Trim().Replace("0x", ""), 16);
                }
            }
        }

        #region Serial Port operation section
        // this section is for the overall serial port operation

        /// <summary>
        /// 后台线程结束
        /// </summary>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e,
            ErrType err, bool macWritten)
        {
            // Runs on the UI thread through Invoke from resetWork's finally block. The panel is
            // updated only while the control is still enabled, so it does not overwrite a panel
            // that Stop has cleared; resetWork always passes Cancelled = false, so FinishUpdate is
            // raised on every run.
            isBusy = false;
            log.Info("backgroundWorker_RunWorkerCompleted: ");
            if (isEnable)
                this.resultRect1.Err = err;
            if (!e.Cancelled)
            {
                this.OnFinishUpdate(sender, macWritten, err, e.Result as UpdateResult);
            }
        }

        /// <summary>
        /// 进度条
        /// </summary>
        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The value is a byte count; UpdateProgressInfo set Maximum from the file length.
            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// 开启后台线程
        /// </summary>
        private void backgroundWorker_DoWork()
        {
            // Thread body: handles device after device on the same port, one resetWork call each,
            // until IsEnable goes false; the one-second pause separates runs, including after an
            // open failure.
            while (isEnable)
            {
                if (isReset)
                {
                    resetWork();
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Wi-Fi net test
        /// </summary>
        /// <returns></returns>
        private bool NetTest(out List<int> outRssis)
        {
            var ssidList = new List<string>();
            var rssiList = new List<int>();
            outRssis = null;

            // Parses the scan reply held in rcvAllData: each CRLF-separated line is split on
            // commas, field 4 is the SSID with its quotes removed, and field 5 is the RSSI
            // magnitude, negated; a line a,b,c,d,"AP1",45 yields AP1 and -45.
            log.Info(PortName + " WScan Result: " + rcvAllData);
            var scans = rcvAllData.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var scan in scans)
            {
                var oneWScan = scan.Split(new[] { ',' });
                // Parsing stops at the first line with fewer than six fields, so any later lines
                // are ignored.
                if (oneWScan.Length < 6) break;
                var ssid = oneWScan[4];
                if (ssid.StartsWith("\""))
                    ssid = ssid.Substring(1, ssid.Length - 2);
                ssidList.Add(ssid);
                var rssi = -int.Parse(oneWScan[5]);
                rssiList.Add(rssi);
            }
            // Passes only when a judge delegate is set and it returns 0; otherwise outRssis stays
            // null.
            return this.GetNetTestResult != null && this.GetNetTestResult(ssidList, rssiList, out outRssis) == 0;
        }

        /// <summary>
        /// do automatic-join-net test
        /// </summary>
        /// <returns></returns>
        private bool DoAutoJoinNetTest()
        {
            // Polls the link status up to 10 times, 1.5 seconds apart. A reply whose text after
            // the four-character +OK prefix starts with 1 counts as joined; a missing or error
            // reply marks the panel ErrNetTest and gives up at once.
            const int MAX_RETRY_COUNT = 10;
            for (var i = 0; i < MAX_RETRY_COUNT; i++)
            {

                this.err = false;
                _workingObject.RXClear();
                _workingObject.Send("at+lkstt\r");
                var bRes = this.autoEvent.WaitOne(2000);
                if (this.err || !bRes)
                {
                    this.resultRect1.Err = ErrType.ErrNetTest;
                    break;
                }

                // 解析通知
                if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    string strStatus = rcvAllData.Substring(4).ToUpper();
                    if (strStatus.StartsWith("1", true, System.Globalization.CultureInfo.CurrentCulture))
                    {
                        return true;
                    }
                }

                Thread.Sleep(1500);
            }
            return false;
        }

        /// <summary>
        /// do join-net test
        /// </summary>
        /// <returns></returns>
        private bool DoJoinNetTest()
        {
            // Joins each listed network in turn and passes when at least ApCount joins succeed.
            // Empty SSID entries are dropped but empty passwords are kept, so an empty slot sends
            // no key and stays lined up with its SSID: SsidList "A;B;C" with PwdList "p1;;p3"
            // sends no key for B.
            if (!string.IsNullOrEmpty(applicationParams.SsidList) && !string.IsNullOrEmpty(applicationParams.PwdList))
            {
                // 拆分SSID列表和Pwd列表
                var ssids = applicationParams.SsidList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var pwds = applicationParams.PwdList.Split(new[] { ';' }, StringSplitOptions.None);

                // 获取SSID和Pwd 最小数量
                var minCount = ssids.Length > pwds.Length ? pwds.Length : ssids.Length;
                // Only pairs present in both lists are tried; 3 SSIDs with 2 passwords use 2
                // networks.
                if (minCount <= 0)
                {
                    log.Error("The length of SSID List or Pwd List is 0");
                    return false;
                }

                // 获取入网测试数量
                var apCount = applicationParams.ApCount;
                // An ApCount of 0 or less requires every tried network to join; a value above the
                // pair count fails before anything is sent.
                if (apCount <= 0)   //入网数量小于0，等于入网数量和列表最小数量
                    apCount = minCount;
                else if (apCount > minCount)
                {
                    log.Error("AP Count is more than net's count.");
                    return false;
                }

                var succCount = 0;
                for (var i = 0; i < minCount; i++)
                {
                    //配置SSID
                    this.err = false;
                    _workingObject.RXClear();
                    // The SSID and key go out with a leading '!' in the AT argument; a missing or
                    // error reply to either ends the loop, and the join count reached so far is
                    // still compared below.
                    _workingObject.Send(string.Format("at+SSID=!{0}\r", ssids[i]));
                    var bRes = this.autoEvent.WaitOne(2000);
                    if (this.err || !bRes)
                    {
                        this.resultRect1.Err = ErrType.ErrNetTest;
                        break;
                    }

                    // 配置Key
                    if (!string.IsNullOrEmpty(pwds[i]))
                    {
                        this.err = false;
                        _workingObject.RXClear();
                        _workingObject.Send(string.Format("AT+KEY=!1,0,{0}\r", pwds[i]));
                        bRes = this.autoEvent.WaitOne(2000);
                        if (this.err || !bRes)
                        {
                            this.resultRect1.Err = ErrType.ErrNetTest;
                            break;
                        }
                    }

                    //入网
                    this.err = false;
                    _workingObject.RXClear();
                    _workingObject.Send("AT+WJOIN\r");
                    // Joining gets 25 seconds; a reply flagged as error moves to the next network,
                    // and only a timely reply without error counts as a success.
                    bRes = this.autoEvent.WaitOne(25000);
                    if (this.err)
                        continue;
                    if (bRes) succCount++;
                }

                // Example: 3 pairs, ApCount 2 and two successful joins return true.
                if (succCount >= apCount)
                    return true;
            }
            else
            {
                log.Error("SSID List or Pwd List is Empty");
            }

            return false;
        }

        /// <summary>
        /// Accepts a buffer only if it is longer than DeviceIdLen, has a zero byte right after the
        /// ID, and its first DeviceIdLen bytes are printable ASCII from 32 to 126; with DeviceIdLen
        /// 8 and a 12-byte buffer, bytes[8] must be 0 and bytes 0 to 7 printable, so flash full of
        /// 0xFF fails.
        /// </summary>
        private bool IsDevIdValid(byte[] bytes)
        {
            var count = 0;
            int validLen = applicationParams.DeviceIdLen;

            if (bytes.Length <= validLen || bytes[validLen] != 0)
                return false;

            // check the device ID's chars is available.
            foreach (byte c in bytes)
            {
                if (c < 32 || c > 126)
                    return false;
                count++;
                if (count >= validLen)
                {
                    break;
                }
            }

            return true;
        }
        /// <summary>
        /// write the device's ID to Flash.
        /// </summary>
        /// <param name="devId"></param>
        /// <returns></returns>
        private int writeDevId(string devId)
        {
            // Writes the ID plus four zero bytes as 32-bit words at DeviceIdLocation, then reads
            // it back; a missing reply or a mismatch throws ErrException with ErrDevIdWrite, which
            // resetWork catches.
            bool bRes;
            byte[] idByte = System.Text.Encoding.ASCII.GetBytes(devId);
            // The ASCII length must equal DeviceIdLen exactly; no padding is added.
            if (idByte.Length != applicationParams.DeviceIdLen)
            {
                log.Error(this._workingObject.PortName + " Device ID's Length is error");
                throw new ErrException("Write Device ID error!", ErrType.ErrDevIdWrite);
            }

            byte[] data = new byte[applicationParams.DeviceIdLen + 4];
            Array.Copy(idByte, data, applicationParams.DeviceIdLen);
            for (int i = 0; i < 4; i++)
                data[applicationParams.DeviceIdLen + i] = 0;

            // 将数据(32bit)转换成16进制ASCII
            String param = applicationParams.DeviceIdLocation.ToString("x");
            // Builds "location,word,word,..." in lowercase hex; BitConverter reads each word in
            // host byte order, so on a little-endian host the bytes 'A','B','1','2' (0x41, 0x42,
            // 0x31, 0x32) become 32314241, and with DeviceIdLen 8 the third word is the zero
            // padding.
            for (int i = 0; i < applicationParams.DeviceIdLen + 4; i += 4)
            {
                uint val = BitConverter.ToUInt32(data, i);       
                param += ",";
                param += val.ToString("x");
            }

            this._workingObject.RXClear();
            this._workingObject.Send(string.Format("at+&flsw={0}\r", param));

            // Waits for the reply to the flash write.
            bRes = this.autoEvent.WaitOne(2000);
            if (this.err || !bRes)
            {
                log.Error(this._workingObject.PortName + " At指令不响应");
                throw new ErrException("Write Device ID error!", ErrType.ErrDevIdWrite);
            }

            // 读回进行校验
            var devID = ReadDevId();

            // Compares ignoring case; ReadDevId returns an empty string for an unreadable ID,
            // which also fails here.
            if (string.IsNullOrEmpty(devId) || !devId.ToUpper().Equals(devID.ToUpper()))
            {
                throw new ErrException("Read Device ID is not correct!", ErrType.ErrDevIdWrite);
            }
            return 0;
        }

        /// <summary>
        /// 读取DevId
        /// </summary>
        /// <returns></returns>
        private string ReadDevId()
        {
            bool bRes;
            string devId = "";

            // Reads DeviceIdLen + 4 bytes as whole words, e.g. DeviceIdLen 8 gives (8 + 4) / 4 = 3
            // words, the same span writeDevId stores, terminator included.
            int dwCount = (applicationParams.DeviceIdLen + 4) / 4;

            this._workingObject.RXClear();
            this._workingObject.Send("at+&flsr=" + applicationParams.DeviceIdLocation.ToString("x") + "," + dwCount + "\r");

            // 读取指令数据
            bRes = this.autoEvent.WaitOne(1000);
            if (this.err || !bRes)
            {
                log.Error(this._workingObject.PortName + " At指令不响应");
                throw new ErrException("Read Device ID error!", ErrType.ErrDevIdRead);
            }

            // 解析通知
            if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
            {
                // The text after the four-character prefix is a comma-separated list of hex words;
                // each is unpacked in host byte order, the reverse of writeDevId's packing, so
                // 32314241 gives back 'A','B','1','2'.
                string strFlsr = rcvAllData.Substring(4).ToUpper();
                String[] dwAry = strFlsr.Split(new[] { ',' });
                byte[] bytes = new byte[dwCount * 4]; ;
                int i = 0;
                // 将读取到的数据存储起来
                foreach (var dw in dwAry)
                {
                    uint dwVal = UInt32.Parse(dw, System.Globalization.NumberStyles.HexNumber);
                    byte[] bVal = BitConverter.GetBytes(dwVal);
                    Array.Copy(bVal, 0, bytes, i, 4);
                    i += 4;
                }
                // check如果 DevId的算法不一致时
                if (!IsDevIdValid(bytes))
                {
                    // A bad format returns an empty string rather than throwing; resetWork takes
                    // that as no ID yet and asks GetDeviceIdFunc for one.
                    log.Info(this._workingObject.PortName + " Device ID格式错误 " + rcvAllData);
                    return devId;
                }

                // Uses the system default encoding; the validity check has already limited these
                // bytes to printable ASCII.
                devId = System.Text.Encoding.Default.GetString(bytes, 0, applicationParams.DeviceIdLen);
            }
            else
            {
                log.Error(this._workingObject.PortName + " At指令读取Device ID失败: " + rcvAllData);
                // Unlike an unreadable ID, a reply without +OK is an error.
                throw new ErrException("Read Device ID error!", ErrType.ErrDevIdRead);
            }

            return devId;
        }

        /// <summary>
        /// read the mac address from firmware
        /// </summary>
        /// <returns></returns>
        private string readMacAddr(ref int rate, bool useAt = false)
        {
            // Works in two modes. With useAt it asks by AT command and takes 12 characters after
            // the +OK prefix; no reply returns an empty string, while an error reply throws.
            // Otherwise it uses the binary command below, which also sets fileName and rate.
            var macAddr = "";
            if (useAt)
            {
                this._workingObject.RXClear();
                this._workingObject.Send("at+&mac\r");
                var bRes = this.autoEvent.WaitOne(1000);
                if (this.err || !bRes)
                {
                    log.Error(this._workingObject.PortName + " At指令不响应");
                    return macAddr;
                }

                // 解析通知
                if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    // Expects the MAC as 12 characters right after the four-character prefix.
                    macAddr = rcvAllData.Substring(4, 12).ToUpper();
                }
                else
                {
                    log.Error(this._workingObject.PortName + " At指令读取Mac失败: " + rcvAllData);
                    throw new ErrException("Read Mac error!", ErrType.ErrMacRead);
                }
            }
            else
            {
                byte[] rcv_cmd = new byte[1024 + 6];

                this._workingObject.RXClear();
                this._workingObject.Send(new byte[] { 0x21, 6, 0, 234, 45, 56, 0, 0, 0 }, 0, 9);
                // [0]  magic lead byte - '!'
                // [1]  length of  ('at's response data) + 1(； 前面的1个字节)
                // [2]  高地址高字节
                // [3]  高地址的低字节
                // [4]  高地址的高字节      接收的第二个字节的数据，高地址都是这个，与上一层的空间定义有关
                // [5]  高地址的低字节      接收的第一个字节的数据，低地址都是这个，与上一层的空间定义有关
                // [6]  unused
                // [7]  length of response data, from '[8]' to response data
                // [8]... response data
                // response data host is big-endian

                // 读取指令数据
                int nIndex = 0;
                // Reads until at least 16 bytes have arrived: a 4-character signature followed by
                // 12 MAC characters.
                while (nIndex < 16)
                {
                    nIndex += this._workingObject.Read(rcv_cmd, nIndex, rcv_cmd.GetLength(0) - nIndex);
                }

                var localFileSig = System.Text.Encoding.ASCII.GetString(rcv_cmd, 0, 4);
                log.Info(this._workingObject.PortName + ": Recv " + localFileSig);
                // The signature's case picks the firmware: "Mac:" means FlsFilePath at BaudRate,
                // and "MAC:" means ImgFilePath at BaudRateSecBoot. Any other signature falls back
                // to the FlsFilePath settings and returns an all-F MAC, which callers treat as
                // blank and replace.
                if (localFileSig == "Mac:")
                {
                    fileName = applicationParams.FlsFilePath;
                    rate = applicationParams.BaudRate;
                }
                else if (localFileSig == "MAC:")
                {
                    fileName = applicationParams.ImgFilePath;
                    rate = applicationParams.BaudRateSecBoot;
                }
                else
                {
                    fileName = applicationParams.FlsFilePath;
                    rate = applicationParams.BaudRate;
                    return "FFFFFFFFFFFF";
                }
                macAddr = System.Text.Encoding.ASCII.GetString(rcv_cmd, 4, 12);
            }
            return macAddr;
        }

        /// <summary>
        /// write mac address to firmware
        /// </summary>
        private int writeMacAddr(string mac, bool useAt = false)
        {
            // Writes a MAC by AT command or by the binary special command, then reads it back the
            // same way and compares ignoring case; any failure throws ErrException with
            // ErrMacWrite. In binary mode the read-back also reassigns fileName from the device's
            // signature.
            const int macLen = 6;

            int rate = 0;
            if (useAt)
            {
                this._workingObject.RXClear();
                this._workingObject.Send(string.Format("at+&mac={0}\r", mac));
                var bRes = this.autoEvent.WaitOne(2000);
                if (this.err || !bRes)
                {
                    log.Error(this._workingObject.PortName + " At指令不响应");
                    throw new ErrException("Write Mac error!", ErrType.ErrMacWrite);
                }
            }
            else
            {
                var cmd = new SpecialCmd();
                var bt = new byte[macLen];
                // Packs the 12 hex characters into 6 bytes, e.g. "0A1B2C3D4E5F" gives 0x0A, 0x1B,
                // 0x2C, 0x3D, 0x4E, 0x5F; a shorter string throws from Substring.
                for (var i = 0; i < macLen; i++)
                {
                    bt[i] = (byte)Convert.ToInt32(mac.Substring(i * 2, 2), 16);
                }
                byte[] send_cmd = new byte[macLen + 9];
                // Builds the command in a buffer 9 bytes longer than the payload; the device
                // answers with a single 'C' on success.
                cmd.tls_test_specialcmd(0x37, bt, macLen, ref send_cmd);
                this._workingObject.RXClear();
                this._workingObject.Send(send_cmd, 0, macLen + 9);
                var i1 = this._workingObject.ReadByte();
                if (i1 != 'C')
                    throw new ErrException("Write MAC failed!", ErrType.ErrMacWrite);
            }

            // rate is here only to fill readMacAddr's ref parameter.
            var mac2 = readMacAddr(ref rate, useAt);
            if (string.IsNullOrEmpty(mac) || !mac.ToUpper().Equals(mac2.ToUpper()))
            {
                throw new ErrException("Read MAC is not correct!", ErrType.ErrMacWrite);
            }
            return 0;
        }

        /// <summary>
        /// 进入Wi-Fi 测试模式
        /// </summary>
        /// <returns></returns>
        private ErrType wifiTest()
        {
            // Runs the test chosen by TestType: 0 scans and judges the results, 1 joins the listed
            // networks, and 2 polls the automatic link state; any other value returns ErrNoNetTest
            // without touching the device.
            var bRes = false;
            var netErr = ErrType.ErrNoNetTest;
            if (applicationParams.TestType == 0)
            {
                int retry = 3;
                // retry starts at 3 and is tested before it is decremented, so the scan runs up to
                // 4 times; only error code -8 is retried, after 200 ms, while a timeout or any
                // other error stops at once.
                do
                {
                    this.err = false;
                    this.lastErr = 0;
                    // 切换到AT模式,扫描无线APs
                    this._workingObject.RXClear();
                    this._workingObject.Send("at+wscan\r");
                    bRes = this.autoEvent.WaitOne(5000);
                    if (this.err || !bRes)
                    {
                        this.resultRect1.Err = ErrType.ErrNetTest;
                        if (lastErr != -8)
                            break;
                        Thread.Sleep(200);
                    }
                    else
                        break;
                } while (retry-- > 0);

                List<int> outRssis;  //实际测试的RSSI
                // Parsing runs even after a failed scan, on whatever rcvAllData holds at that
                // point.
                var networkResult = NetTest(out outRssis);
                netErr = networkResult ? ErrType.ErrSucc : ErrType.ErrFailed;

                // Shows the RSSI list from the judge, or null when the judge did not run.
                this.resultRect1.TestResults = outRssis;
            }
            else if(applicationParams.TestType == 1)
            {
                var networkResult = DoJoinNetTest();
                netErr = networkResult ? ErrType.ErrSucc : ErrType.ErrFailed;
            } 
            else if (applicationParams.TestType == 2)
            {
                var networkResult = DoAutoJoinNetTest();
                netErr = networkResult ? ErrType.ErrSucc : ErrType.ErrFailed;
            }

            return netErr;
        }

        /// <summary>
        /// Handles one device from handshake to result. Phase one loops while enabled: it opens the
        /// port, reads a handshake burst, and then matches the baud rate, or prepares the binary
        /// update and leaves the loop, or on timeout runs the AT test sequence. Phase two sends the
        /// file in blocks, ends it with EOT and checks that the device comes back. Every exit,
        /// returns and exceptions included, passes through the finally block, which resets the port
        /// and reports eRes to the UI thread.
        /// </summary>
        private void resetWork()
        {
            FileStream fl = null;
            var NAKFlag = false;
            var rcv_cmd = new byte[1024 + 6];
            int i;
            byte chrSeqNo = 1;

            // Starts from the status already on the panel, which the timeout guard below reads.
            var eRes = this.resultRect1.Err;

            var macAddrSet = "";
            string macAddr = "";
            int rate = 0;
            // True after a 'C' handshake, where blocks carry a CRC-16 and are 1029 bytes; false
            // after NAK, where they carry a one-byte checksum and are 1028 bytes.
            bool oldProtocol = false;
            // Counts unexpected bytes in a row; any recognised handshake byte sets it back to 0.
            var timeoutCount = 0;
            var macWritten = false;

            try
            {
                while (isEnable)
                {
                    // An open failure ends this run with ErrOpenUart; the worker loop calls
                    // resetWork again after its pauses.
                    if (this._workingObject == null || !this._workingObject.Open(true))
                    {
                        log.Error(this._workingObject.PortName + " could not be opened");
                        this.err = true;
                        resultRect1.Reset();
                        eRes = ErrType.ErrOpenUart;
                        Thread.Sleep(1000);
                        return;
                    }

                    try
                    {
                        // read if data available
                        if (this._workingObject.Read(rcv_cmd, 0, rcv_cmd.GetLength(0)) > 0)
                        {
                            log.Debug("byte = " + rcv_cmd[0]);
                            // The first byte received decides the path: NAK selects checksum mode,
                            // CAN twice aborts the run, 'C' selects CRC mode, and more than three
                            // other bytes in a row throw TimeoutException into the AT path.
                            switch (rcv_cmd[0])
                            {
                                case NAK:
                                    timeoutCount = 0;
                                    NAKFlag = true;
                                    oldProtocol = false;
                                    break;
                                case CAN:
                                    timeoutCount = 0;
                                    // Only a second CAN confirms the abort; a lone CAN is ignored.
                                    if (this._workingObject.Read(rcv_cmd, 0, 1) > 0)
                                    {
                                        if (rcv_cmd[0] == CAN)
                                        {
                                            this._workingObject.Send(new[] { ACK }, 0, 1);
                                            this.err = true;
                                            eRes = ErrType.ErrTransferData;
                                            return;
                                        }
                                    }
                                    break;
                                default:
                                    // Reading the MAC here also reads the device's signature,
                                    // which sets fileName and rate for the steps that follow.
                                    if (rcv_cmd[0] == 'C')
                                    {
                                        timeoutCount = 0;
                                        NAKFlag = true;
                                        oldProtocol = true;
                                        macAddr = readMacAddr(ref rate);
                                    }
                                    else
                                    {
                                        timeoutCount++;
                                        if (timeoutCount > 3)
                                            throw new TimeoutException();
                                    }
                                    break;
                            }
                        }
                    }
                    catch (TimeoutException ex)
                    {
                        log.Debug(ex.Message);
                        // The AT sequence is skipped when eRes already holds a net-test or
                        // device-ID status, so those states do not start it again on later
                        // timeouts in this run.
                        if (!(eRes == ErrType.ErrNoNetTest || eRes == ErrType.ErrNetTest || eRes == ErrType.ErrDevIdRead || eRes == ErrType.ErrDevIdWrite))
                        {
                            this._workingObject.Close();
                            log.Info("Read timeout, set BaudRate = 115200");
                            // AT commands always run at 115200 baud.
                            this._workingObject.BaudRate = 115200;
                            if (this._workingObject.Open(false))
                            {
                                this.err = false;
                                // A MAC that cannot be read (an empty string) skips the whole AT
                                // sequence, and the outer loop tries again.
                                macAddr = readMacAddr(ref rate, true);
                                if (!string.IsNullOrEmpty(macAddr))
                                {
                                    log.Info(string.Format("MAC from AT: {0}", macAddr));
                                    // Optional temperature query whose result is only logged; a
                                    // failed query marks the panel, closes the port and restarts
                                    // the outer loop.
                                    if (applicationParams.AttainTemp == 1)
                                    {
                                        this.err = false;
                                        _workingObject.RXClear();
                                        // 查询芯片的温度值
                                        this._workingObject.Send("at+temps\r");
                                        var bRes = this.autoEvent.WaitOne(5000);
                                        if (this.err || !bRes)
                                        {
                                            this.resultRect1.Err = ErrType.ErrNetTest;
                                            this._workingObject.Close();
                                            continue;
                                        }
                                        if (this.rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
                                        {
                                            log.Info(string.Format("Temperature is {0}", rcvAllData.Substring(4)));
                                        }
                                    }

                                    // A blank all-F MAC is replaced with one from
                                    // GetMacAddrFunc(-1); an empty answer ends the run with
                                    // ErrMacWrite.
                                    if (macAddr.ToUpper().Equals("FFFFFFFFFFFF") && GetMacAddrFunc != null)
                                    {
                                        var newMac = GetMacAddrFunc(-1);
                                        if (string.IsNullOrEmpty(newMac))
                                        {
                                            this.err = true;
                                            eRes = ErrType.ErrMacWrite;
                                            return;
                                        }
                                        writeMacAddr(newMac, true);
                                        macWritten = true;
                                        macAddrSet = newMac;
                                    }
                                    if (applicationParams.ShowMac == 1)
                                    {
                                        this.resultRect1.Mac = string.IsNullOrEmpty(macAddrSet) ? macAddr : macAddrSet;
                                    }
                                    else
                                    {
                                        this.resultRect1.Mac = "";
                                    }

                                    // An unreadable ID (an empty string) is replaced from
                                    // GetDeviceIdFunc and written, while a readable one is only
                                    // shown; an empty answer from the delegate leaves the device
                                    // without an ID and the sequence goes on.
                                    if (GetDeviceIdFunc != null)
                                    {
                                        var devId = ReadDevId();
                                        if (string.IsNullOrEmpty(devId))
                                        {
                                            devId = GetDeviceIdFunc(LayoutIndex);
                                            if (!string.IsNullOrEmpty(devId))
                                            {
                                                writeDevId(devId);
                                                this.resultRect1.DeviceId = devId;
                                            }
                                        }
                                        else
                                        {
                                            this.resultRect1.DeviceId = devId;
                                        }
                                    }

                                    this.resultRect1.Err = ErrType.ErrNetTesting;
                                    // Optional disconnect before the Wi-Fi test; a failure
                                    // restarts the outer loop, as the temperature query does.
                                    if (applicationParams.WLEAV == 1)
                                    {
                                        this.err = false;
                                        _workingObject.RXClear();
                                        this._workingObject.Send("at+wleav\r");
                                        var bRes = this.autoEvent.WaitOne(2000);
                                        if (this.err || !bRes)
                                        {
                                            this.resultRect1.Err = ErrType.ErrNetTest;
                                            this._workingObject.Close();
                                            continue;
                                        }
                                        Thread.Sleep(200);
                                    }

                                    // The test outcome is kept in eRes and shown once the optional
                                    // factory reset below has succeeded.
                                    eRes = wifiTest();

                                    // Optional factory reset after the test; a failure restarts
                                    // the outer loop without showing the test result.
                                    if (applicationParams.ResetParam == 1)
                                    {
                                        this.err = false;
                                        _workingObject.RXClear();
                                        this._workingObject.Send("AT+RSTF\r");
                                        var bRes = this.autoEvent.WaitOne(5000);
                                        if (this.err || !bRes)
                                        {
                                            log.Error("Reset parameter to factory parameter Error!");
                                            this.resultRect1.Err = ErrType.ErrNetTest;
                                            this._workingObject.Close();
                                            continue;
                                        }
                                    }
                                    // 测试Wi-Fi网络
                                    {
                                        this.resultRect1.Err = eRes;
                                    }
                                }
                            }
                        }
                    }

                    // NAKFlag means a handshake was seen. If the port is not yet at the rate the
                    // device reported, this sends the switch command and waits for a new handshake
                    // at that rate; once the rates match, it prepares the device and leaves the
                    // loop to transfer.
                    if (NAKFlag)
                    {
                        if (this._workingObject.BaudRate != rate)
                        {
                            NAKFlag = false;    // 等待下次进入
                            // Each supported rate has its own fixed 13-byte command; any other
                            // value of rate, including its starting value of 0, ends the run with
                            // ErrOpenUart.
                            switch (rate)
                            {
                                case 2000000:
                                    this._workingObject.Send(new byte[] { 0x21, 0x0a, 0x00, 239, 42, 49, 0, 0, 0, 128, 132, 30, 0, }, 0, 13);
                                    break;
                                case 1000000:
                                    this._workingObject.Send(new byte[] { 0x21, 0x0a, 0x00, 94, 61, 49, 0, 0, 0, 64, 66, 15, 0, }, 0, 13);
                                    break;
                                case 921600:
                                    this._workingObject.Send(new byte[] { 0x21, 0x0a, 0x00, 93, 80, 49, 0, 0, 0, 0, 16, 14, 0, }, 0, 13);
                                    break;
                                case 460800:
                                    this._workingObject.Send(new byte[] { 0x21, 0x0a, 0x00, 7, 0, 49, 0, 0, 0, 0, 8, 7, 0, }, 0, 13);
                                    break;
                                case 115200:
                                    this._workingObject.Send(new byte[] { 0x21, 0x0a, 0x00, 151, 75, 49, 0, 0, 0, 0, 194, 1, 0, }, 0, 13);
                                    break;
                                default:
                                    this.err = true;
                                    resultRect1.Reset();
                                    eRes = ErrType.ErrOpenUart;
                                    return;
                            }
                            // Moves the local port to the new rate; NAKFlag is already cleared, so
                            // the next handshake is read at this rate.
                            this._workingObject.BaudRate = rate;
                        }
                        else
                        {
                            this.resultRect1.Reset();
                            // The gain write must be answered with 'C'; the gain is then read back
                            // and compared.
                            if (this.gain != null)
                            {
                                var cmd = new SpecialCmd();
                                var inLen = this.gain.Count();
                                byte[] send_cmd = new byte[inLen + 9];
                                cmd.tls_test_specialcmd(0x35, this.gain, inLen, ref send_cmd);
                                this._workingObject.RXClear();
                                this._workingObject.Send(send_cmd, 0, inLen + 9);
                                inLen = this._workingObject.ReadByte();
                                if (inLen != 'C')
                                    throw new ErrException("Write gain failed!", ErrType.ErrGainWrite);

                                //test, read gain cmd
                                uint _uiAddr = 0;
                                Console.WriteLine("Get Gain cmd:");
                                inLen = 4;
                                _uiAddr = 0x54;
                                // Reads the stored gain back with command 0x36 at address 0x54;
                                // the reply is "G:" followed by 84 two-character hex values, 2 +
                                // 84 × 2 = 170 bytes, so the loop reads until at least 170 bytes
                                // have arrived.
                                cmd.tls_test_specialcmd(0x36, BitConverter.GetBytes(_uiAddr), inLen, ref send_cmd);
                                this._workingObject.RXClear();
                                this._workingObject.Send(send_cmd, 0, inLen + 9);
                                i = 0;
                                while (i < 170)
                                {
                                    i += this._workingObject.Read(rcv_cmd, i, rcv_cmd.GetLength(0) - i);
                                }
                                string recvFlag = System.Text.Encoding.ASCII.GetString(rcv_cmd, 0, 2);
                                if (recvFlag == "G:")
                                {
                                    inLen = 84;
                                    byte c = 0;
                                    // Compares the first 84 values read back with gain; a Gain
                                    // list shorter than 84 values raises IndexOutOfRangeException
                                    // here, which the general catch reports as ErrTransferData.
                                    for (i = 0; i < inLen; i++)
                                    {
                                        c = (byte)Convert.ToInt32(System.Text.Encoding.ASCII.GetString(rcv_cmd, 2 + i * 2, 2), 16);
                                        if (c != this.gain[i])
                                            throw new ErrException("Read gain failed!", ErrType.ErrGainWrite);
                                    }
                                }
                                else
                                {
                                    throw new ErrException("Read gain cmd failed!", ErrType.ErrGainWrite);
                                }
                            }

                            // A MAC for this slot is requested when WriteMacAlways is 1 or when
                            // the device's MAC is blank; an empty answer ends the run with
                            // ErrMacWrite.
                            if (applicationParams.WriteMacAlways == 1 ||
                                macAddr.ToUpper().Equals("FFFFFFFFFFFF"))
                            {
                                // write mac
                                if (GetMacAddrFunc != null)
                                {
                                    var newMac = GetMacAddrFunc(LayoutIndex);
                                    if (string.IsNullOrEmpty(newMac))
                                    {
                                        this.err = true;
                                        eRes = ErrType.ErrMacWrite;
                                        return;
                                    }
                                    writeMacAddr(newMac, false);
                                    log.Info(string.Format("Write Mac success, old mac: {0}, new mac: {1}", macAddr, newMac));

                                    macWritten = true;
                                    macAddrSet = newMac;
                                }
                            }
                            // Shows the newly written MAC when there is one, else the one read
                            // from the device; any ShowMac value other than 1 clears the field.
                            if (applicationParams.ShowMac == 1)
                            {
                                this.resultRect1.Mac = string.IsNullOrEmpty(macAddrSet) ? macAddr : macAddrSet;
                            }
                            else
                            {
                                this.resultRect1.Mac = "";
                            }

                            log.Info(this._workingObject.PortName + ": Read Mac " + macAddr);
                            log.Info(this._workingObject.PortName + ": Use file " + this.fileName);
                            var info = new FileInfo(this.fileName);
                            // Carries the file length as the progress maximum; Invoke waits until
                            // the UI thread has applied it.
                            var ee = new ProgressChangedEventArgs((int)info.Length, null);
                            this.Invoke(new UpdateProgressDelegate(UpdateProgressInfo), this, ee);
                            // Leaves the loop with the port still open, skipping the Close below.
                            break;
                        }

                    }
                    // A pass that did not break closes the port, and the next pass reopens it at
                    // the baud rate the port object now holds.
                    this._workingObject.Close();
                }

                // format ymodem pack
                fl = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                // The file is whichever one readMacAddr chose.
                var fileSize = (int)fl.Length;
                var transed = 0;

                // Each block is sent at most this many times before the transfer is aborted.
                var count = 2;

                // Runs block after block, with an acknowledged block continuing the loop; the
                // first pass with nothing left to send falls through to EOT and ends with the
                // break at the bottom. Once data has gone out, disabling the control clears the
                // progress bar and throws, which the general catch reports as ErrTransferData.
                while (isEnable || transed > 0)
                {
                    if (!isEnable)
                    {
                        var ee = new ProgressChangedEventArgs(0, null);
                        this.Invoke(new UpdateProgressDelegate(this.backgroundWorker_ProgressChanged), this, ee);
                        throw new System.Exception("User break!");
                    }

                    // Block layout: STX, the sequence number, its one's complement, 1024 data
                    // bytes, then the check bytes; the sequence starts at 1 and, as a byte, wraps
                    // from 255 to 0.
                    rcv_cmd[0] = STX;
                    const int n = 1024;
                    rcv_cmd[1] = chrSeqNo;
                    rcv_cmd[2] = (byte)~chrSeqNo;

                    // transed grows by a full 1024 per block, so it can pass fileSize and make
                    // toRead negative, which ends the data phase. With fileSize 1500, 1024 bytes
                    // go out, then 476 plus CTRLZ, then toRead is -548 and EOT follows; with
                    // fileSize 2048, two full blocks go out, then a block holding only CTRLZ
                    // (toRead 0), then EOT.
                    var toRead = fileSize - transed;
                    if (toRead > n)
                        toRead = n;
                    if (toRead >= 0)
                    {
                        // Clearing first leaves zeros after the CTRLZ marker in a short block.
                        Array.Clear(rcv_cmd, 3, n);
                        if (toRead == 0)
                        {
                            rcv_cmd[3] = CTRLZ;
                        }
                        else
                        {
                            fl.Read(rcv_cmd, 3, toRead);

                            if (toRead < n)
                            {
                                rcv_cmd[3 + toRead] = CTRLZ;
                            }
                        }
                        if (oldProtocol)
                        {
                            var crc_tmp = new byte[n];
                            Array.Copy(rcv_cmd, 3, crc_tmp, 0, n);
                            // The CRC-16 covers only the 1024 data bytes and is sent high byte
                            // first.
                            var crc16 = CRCCompute.GetCRC_XModem(crc_tmp, 0, n);
                            rcv_cmd[n + 3] = (byte)((crc16 >> 8) & 0xFF);
                            rcv_cmd[n + 4] = (byte)((crc16) & 0xFF);
                        }
                        else
                        {
                            // Additive checksum that keeps the low 8 bits, e.g. a sum of 0x1F3
                            // sends 0xF3.
                            var checksum = 0;
                            for (i = 3; i < n + 3; i++)
                            {
                                checksum += rcv_cmd[i];
                            }
                            rcv_cmd[n + 3] = (byte)(checksum);
                        }

                        var acked = false;
                        for (var j = 0; j < count && !acked; j++)
                        {
                            this._workingObject.RXClear();
                            // Sends 3 header bytes, 1024 data bytes, and either 1 checksum byte or
                            // 2 CRC bytes.
                            this._workingObject.Send(rcv_cmd, 0, n + 4 + (oldProtocol ? 1 : 0));
                            toRead = this._workingObject.ReadByte();
                            // NAK resends, ACK advances the sequence and the progress, and CAN CAN
                            // acknowledges the abort and ends the run; any other byte, or a lone
                            // CAN, also uses up an attempt.
                            switch (toRead)
                            {
                                case NAK:
                                    // Comm error and resend
                                    continue;

                                case ACK:
                                    chrSeqNo++;
                                    transed += n;

                                    // Progress is capped at fileSize because transed counts whole
                                    // blocks.
                                    var ee = new ProgressChangedEventArgs((transed > fileSize ? fileSize : transed), null);
                                    this.Invoke(new UpdateProgressDelegate(this.backgroundWorker_ProgressChanged), this, ee);
                                    acked = true;
                                    break;
                                case CAN:
                                    // Abort transmit data
                                    toRead = this._workingObject.ReadByte();
                                    if (toRead == CAN)
                                    {
                                        this._workingObject.Send(new[] { ACK }, 0, 1);
                                        this.err = true;
                                        eRes = ErrType.ErrTransferData;
                                        return;
                                    }
                                    break;
                            }

                        }
                        if (acked)
                            continue;
                        // Once both attempts have failed, three CAN bytes cancel the transfer on
                        // the device side.
                        this._workingObject.Send(new[] { CAN }, 0, 1);
                        this._workingObject.Send(new[] { CAN }, 0, 1);
                        this._workingObject.Send(new[] { CAN }, 0, 1);
                        this.err = true;
                        eRes = ErrType.ErrTransferData;
                        return;
                    }

                    // Sends EOT up to 10 times until the device answers ACK.
                    for (var j = 0; j < 10; j++)
                    {
                        this._workingObject.RXClear();
                        this._workingObject.Send(new[] { EOT }, 0, 1);
                        toRead = this._workingObject.ReadByte();
                        if (toRead == ACK)
                        {
                            break;
                        }
                    }

                    if (toRead != ACK)
                    {
                        this.err = true;
                        eRes = ErrType.ErrTransferData;
                        break;
                    }


                    eRes = ErrType.ErrNo;
                    // For the FlsFilePath image, the device must send 'C' within 10 reads and is
                    // then reset through w800RomUtils; for the other image, the port is reopened
                    // at 115200 and up to 10 "at+" probes, 2 seconds each, must get a reply
                    // without error. Either failure gives ErrVersionNo.
                    if (this.fileName == applicationParams.FlsFilePath)
                    {

                        for (var j = 0; j < 10; j++)
                        {
                            this._workingObject.RXClear();
                            toRead = this._workingObject.ReadByte();
                            if (toRead == 'C')
                            {
                                break;
                            }
                        }

                        if (toRead != 'C')
                        {
                            this.err = true;
                            eRes = ErrType.ErrVersionNo;
                            break;
                        }
                        eRes = ErrType.ErrNo;

                        // reset system
                        w800RomUtils.resetSystem();

                    }
                    else
                    {
                        this._workingObject.Close();
                        this._workingObject.BaudRate = 115200;

                        if (!this._workingObject.Open(false))
                            break;

                        bool bRes = false;
                        for (int j = 0; j < 10; j++)
                        {
                            this.err = false;
                            this._workingObject.RXClear();
                            // 切换到AT模式
                            this._workingObject.Send("at+\r");
                            bRes = this.autoEvent.WaitOne(2000);
                            if (!this.err && bRes)
                            {
                                break;
                            }
                            log.Debug(this._workingObject.PortName + " At指令不响应，模块没启动！");
                        }


                        if (this.err || !bRes)
                        {
                            this.err = true;
                            eRes = ErrType.ErrVersionNo;
                            break;
                        }
                        eRes = ErrType.ErrNo;
                    }
                    // The data loop finishes only once; this break ends it after the final checks.
                    break;
                }
                // Any eRes with a nonzero numeric value returns here, and the finally block then
                // closes the file.
                if ((int)eRes != 0)     // failed
                    return;

                if (fl != null)
                {
                    fl.Close();
                    fl = null;
                }
            }
            catch (ErrException ex)
            {
                // An ErrException brings its own error type into eRes; any other exception becomes
                // ErrTransferData.
                log.Error(this._workingObject.PortName + ex.Message);
                eRes = ex.Error;
            }
            catch (Exception ex)
            {
                log.Error(this._workingObject.PortName + ": catch exception!");
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                eRes = ErrType.ErrTransferData;
            }
            finally
            {
                // Runs on every exit: closes the file, sets the port back to 115200 and closes it,
                // then reports the result through Invoke, which blocks this thread until the UI
                // thread has handled it.
                if (fl != null)
                {
                    fl.Close();
                }
                if (_workingObject != null)
                {
                    _workingObject.BaudRate = 115200;

                    log.Info(this._workingObject.PortName + " is Closing...");
                    this._workingObject.Close();
                }

                // OldMAC is the MAC read from the device, and NewMAC is the one written, empty
                // when none was written.
                var up = new UpdateResult();
                up.NewMAC = macAddrSet;
                up.OldMAC = macAddr;
                up.result = eRes == ErrType.ErrNo;

                var ve = new RunWorkerCompletedEventArgs(up, null, false);
                this.Invoke(new FinishWorkDelegate(this.backgroundWorker_RunWorkerCompleted), this, ve, eRes, macWritten);
            }
        }

        /// <summary>
        /// 串口变化的处理事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        private void _workingObject_DataReceived(object sender, SerialPortEventArgs arg)
        {
            // Collects chunks until the text ends with a blank line (\r\n\r\n) and then parses one
            // reply. It runs in the port's receive callback and hands results to the waiting
            // thread through err, lastErr, rcvAllData and autoEvent.
            rcvData += arg.ReceivedData;
            if (rcvData.EndsWith("\r\n\r\n"))
            {
                this.err = false;
                if (rcvData.ToUpper().StartsWith("AT+"))
                {
                    // Drops an echoed command: searching for '+' from index 3 skips the one in
                    // "AT+", so "AT+WSCAN\r\n+OK=..." becomes "+OK=...".
                    rcvData = rcvData.Substring(rcvData.IndexOf('+', 3));
                }
                // A reply without +OK, in any letter case, counts as an error.
                if (!rcvData.ToUpper().Contains("+OK"))
                {
                    log.Error(this._workingObject.PortName + ": " + rcvData);
                    this.err = true;
                }

                if (rcvData.ToUpper().Contains("+ERR="))
                {
                    // Takes the text between +ERR= and the terminator as the code, e.g.
                    // "+ERR=-8\r\n\r\n" gives -8; text that does not parse leaves lastErr at 0
                    // through TryParse.
                    int.TryParse(rcvData.Substring(rcvData.ToUpper().IndexOf("+ERR=") + 5, rcvData.ToUpper().IndexOf("\r\n\r\n") - rcvData.ToUpper().IndexOf("+ERR=") - 5), out this.lastErr);
                    this.rcvAllData = rcvData.Substring(rcvData.ToUpper().IndexOf("+ERR="));
                }
                else if (rcvData.ToUpper().Contains("+OK"))
                {
                    this.rcvAllData = rcvData.Substring(rcvData.ToUpper().IndexOf("+OK"));
                }
                else
                    this.rcvAllData = rcvData;

                // Signalled only after rcvAllData and err are set, so the waiting thread sees the
                // parsed reply.
                this.autoEvent.Set();

                // Cleared so the next reply starts from empty text.
                rcvData = "";
            }
        }

        /// <summary>
        /// True while a run started by Start has not yet reported completion.
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
        }

        /// <summary>
        /// Clearing it ends the worker loop and stops resetWork at its next check; it does not
        /// touch the UI.
        /// </summary>
        public bool IsEnable
        {
            get { return isEnable; }
            set { isEnable = value; }
        }

        /// <summary>
        /// Exposes the port object this control uses.
        /// </summary>
        public SerialPortInterface SerialPort
        {
            get { return this._workingObject; }
        }
        #endregion

        private void UpdateProgressInfo(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage carries the file length in bytes here, not a percentage.
            this.progressBar1.Maximum = e.ProgressPercentage;
            if (!isReset && joinNetTest)
            {
                progressBar1.Maximum += 102400;
            }
        }

        /// <summary>
        /// 启动工作线程
        /// </summary>
        public void Start(bool isReset = false, string fileBurnName = "")
        {
            // Stores the mode flags and clears the progress bar before starting the worker thread;
            // the checkbox calls this with isReset true.
            this.fileBurnName = fileBurnName;
            this.isReset = isReset;
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;

            Start();
        }

        private void Start()
        {
            // One worker thread per control: while the previous one is alive, a message box asks
            // the user to uncheck the box and check it again.
            if (currentTimeThread != null && currentTimeThread.IsAlive)
            {
                MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                return;
            }
            // Set before the thread starts, because backgroundWorker_DoWork exits at once when it
            // is false.
            IsEnable = true;
            currentTimeThread = new Thread(new ThreadStart(backgroundWorker_DoWork));
            currentTimeThread.IsBackground = true;
            this.err = false;

            pos = 0;
            this.rcvData = "";

            try
            {
                // When busy, the thread is not started and only a log line is written, while
                // IsEnable stays true.
                if (_workingObject != null && !IsBusy)
                {
                    isBusy = true;
                    _workingObject.ReadTimeout = 1000;
                    // Start the asynchronous operation
                    log.Info(_workingObject.PortName + " start");
                    currentTimeThread.Start();
                }
                else
                {
                    log.Info(_workingObject.PortName + " thread is busy.");
                }

            }
            catch (System.Exception)
            {
                // ignore..
            }
        }

        /// <summary>
        /// Stop fwupd of this control.
        /// </summary>
        public void Stop()
        {
            // Clears IsEnable and the display at once; the worker finishes its current step before
            // it notices, and its completion report leaves the cleared panel alone because
            // IsEnable is then false.
            IsEnable = false;
            resultRect1.Reset();
            this.progressBar1.Value = 0;
        }

        private void lbl_CheckedChanged(object sender, EventArgs e)
        {
            // Checking the box starts a reset run only when both ImgFilePath and FlsFilePath
            // exist; otherwise it returns silently with the box still checked. Unchecking the box
            // stops the run.
            if (lbl.Checked)
            {
                FileInfo info = new FileInfo(this.applicationParams.ImgFilePath);
                if (!info.Exists)
                {
                    return;
                }
                info = new FileInfo(this.applicationParams.FlsFilePath);
                if (!info.Exists)
                {
                    return;
                }
                if (!this.IsBusy)
                {
                    this.Start(true);//通过一个标志位判断这个做什么工作
                }
                else
                {
                    MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                }
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Calls GetMacAddrFunc for this slot on the current thread and logs the answer with the
        /// thread id.
        /// </summary>
        private void TestReadMacFunc_DoWork()
        {
            if (this.GetMacAddrFunc != null)
            {
                var newMac = GetMacAddrFunc(LayoutIndex);
                if (string.IsNullOrEmpty(newMac))
                {
                    return;
                }
                log.Error(Thread.CurrentThread.ManagedThreadId + " Read Mac:" + newMac);
            }
        }

        /// <summary>
        /// Runs TestReadMacFunc_DoWork on a new background thread.
        /// </summary>
        private void TestReadMacFunc()
        {
            var thWorker = new Thread(TestReadMacFunc_DoWork);
            thWorker.IsBackground = true;
            thWorker.Start();
        }
    }
}
