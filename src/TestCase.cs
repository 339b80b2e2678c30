/*
 * Defines test steps that XmlSerializer can read and write polymorphically, since the base class
 * lists each derived type with XmlInclude. A caller sets WorkingObject, AtHelper and FwupControl
 * before DoTest; FwupControl is XmlIgnore, so it is never stored and must be assigned after
 * deserializing. SleepTestCase only pauses the thread. WiFiTestCase opens the serial port, calls
 * Wleav when WLEAV is 1, runs a scan, join or auto-join check through the AT helper, reports
 * progress and scan RSSIs through the control's callback, and closes the port before returning an
 * ErrType as an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;



namespace FirmUpdate
{
    [XmlInclude(typeof(SleepTestCase))]
    [XmlInclude(typeof(CCCModeTestCase))]
    [XmlInclude(typeof(BaudRateTestCase))]
    [XmlInclude(typeof(WiFiTestCase))]
    [XmlInclude(typeof(WriteMacTestCase))]
    [XmlInclude(typeof(WriteGainTestCase))]
    [XmlInclude(typeof(WriteDevIdTestCase))]
    [XmlInclude(typeof(FirmUpdateTestCase))]
    [XmlInclude(typeof(AliDeviceInfoTestCase))]
    [XmlInclude(typeof(AuthorizeTestCase))]
    [XmlInclude(typeof(ResetParamTestCase))]
    public abstract class TestCase
    {
        /// <summary>
        /// The derived DoTest methods use _workingObject and _atHelper directly, so both must be
        /// set before a test runs.
        /// </summary>
        protected SerialPortInterface _workingObject;
        protected UartATHelper _atHelper;        

        public abstract int DoTest();
        public abstract int CancelTest();
        
        public SerialPortInterface WorkingObject
        {
            get { return _workingObject; }
            set { _workingObject = value; }
        }

        public UartATHelper AtHelper 
        { 
            get { return _atHelper; }
            set { _atHelper = value; }
        }

        /// <summary>
        /// 工站启动控件的实例化对象
        /// </summary>
        [XmlIgnore]
        public W800FwupControl FwupControl { get; set; }

        /// <summary>
        /// 测试标准名称
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 显示提示
        /// </summary>
        /// <param name="msg"></param>
        protected void ShowMessageBox(string msg)
        {
            if (FwupControl != null && FwupControl.ShowMessageBox != null)
            {
                FwupControl.ShowMessageBox(msg);
            }
        }
    }

    [XmlType("SleepTestCase")]
    public class SleepTestCase : TestCase
    {
        [XmlElement("SleepTimeMs")]
        public int SleepTimeMs { get; set; }

        public override int DoTest()
        {
            // A negative value other than -1 makes Thread.Sleep throw, and -1 blocks forever.
            Thread.Sleep(SleepTimeMs);
            return 0;

        }

        public override int CancelTest()
        {
            return 0;
        }
    }

    [XmlType("WiFiTestCase")]
    public class WiFiTestCase : TestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("WiFiTestCase");

        [XmlElement("WLEAV")]
        public int WLEAV { get; set; }

        [XmlElement("TestType")]
        public int TestType { get; set; }

        [XmlElement("RssiRange")]
        public string RssiRange { get; set; }

        [XmlElement("ApCount")]
        public int ApCount { get; set; }

        [XmlElement("SsidList")]
        public string SsidList { get; set; }

        [XmlElement("PwdList")]
        public string PwdList { get; set; }

        public override int DoTest()
        {
            ErrType errtype = ErrType.ErrNo;
            ResultRectInfo ri = new ResultRectInfo();

            // When the port fails to open, no network test runs and the result is ErrOpenUart, but
            // Close at the end is still called.
            if (!_workingObject.Open(false))
            {
                errtype = ErrType.ErrOpenUart;
            }
            else
            {
                // Progress is reported before any AT command is sent, so FwupControl must not be
                // null here.
                ri.Error = ErrType.ErrNetTesting;
                FwupControl.UpdateResultRectInfoCallback(ri);
                // 是否需要关闭AP
                if (WLEAV == 1) 
                {
                    // A nonzero reply from Wleav skips the network test and yields ErrNetTest.
                    if (0 != _atHelper.Wleav()) 
                    {
                        errtype = ErrType.ErrNetTest;
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }

                if (errtype == ErrType.ErrNo)
                {
                    try
                    {
                        errtype = wifiTest();
                    }
                    catch
                    {
                        // A scan reply that does not parse throws here; the port is closed
                        // before the exception goes on.
                        _workingObject.Close();
                        throw;
                    }
                }
            }
            // wifiTest returns ErrNoNetTest when TestType is not 0, 1 or 2. That value is reported
            // as ErrNo.
            if (errtype == ErrType.ErrNoNetTest)
                errtype = ErrType.ErrNo;
            _workingObject.Close();
            // Only the no-test path reaches this callback, because ErrNetTestSucess and ErrNetTest
            // differ from ErrNo and are returned as their own codes.
            if (errtype == ErrType.ErrNo)
            {
                ri.Error = ErrType.ErrNoNetTest;
                FwupControl.UpdateResultRectInfoCallback(ri);
            }
            return (int)errtype;
        }

        public override int CancelTest()
        {
            return 0;
        }

        /// <summary>
        /// Counts the configured SSIDs that appear in the scan with an RSSI inside their range, and
        /// returns 0 when that count reaches the target, else 1. RssiRange holds ';'-separated
        /// 'min~max' pairs matched to SsidList by position; an empty min means -100 and an empty
        /// max means 0. For example, RssiRange "-70~;~-40" with SsidList "A;B" gives A the range
        /// -70..0 and B the range -100..-40.
        /// </summary>
        private int GetNetTestResult(List<string> ssids,List<int> rssis, out List<int> resultRssis)
        {
            List<int> rssiMins = new List<int>();
            List<int> rssiMaxs = new List<int>();
            int rssiMin = 0;
            int rssiMax = 100;
            int successCount = 0;
            int toSuccessCount = ApCount;

            resultRssis = null;
            // Parse RssiRange string to list
            if (!string.IsNullOrEmpty(RssiRange))
            {
                foreach (string s in RssiRange.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] vs = s.Split(new char[] { '~' });
                    if (!string.IsNullOrEmpty(vs[0]))
                    {
                        rssiMin = int.Parse(vs[0]);
                    }
                    else
                    {
                        rssiMin = -100;
                    }
                    if (!string.IsNullOrEmpty(vs[1]))
                    {
                        rssiMax = int.Parse(vs[1]);
                    }
                    else
                    {
                        rssiMax = 0;
                    }
                    rssiMins.Add(rssiMin);
                    rssiMaxs.Add(rssiMax);
                }
            }
            // toSuccessCount check
            if (toSuccessCount <= 0 && !string.IsNullOrEmpty(this.SsidList))
            {
                toSuccessCount = this.SsidList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Count();
            }

            // Net Test
            {
                if (!string.IsNullOrEmpty(SsidList))
                {
                    int index = 0;
                    foreach (string s in SsidList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int i = 0;
                        // An SSID past the end of RssiRange gets -100~0, as a range with both
                        // ends left empty does.
                        rssiMin = index < rssiMins.Count ? rssiMins[index] : -100;
                        rssiMax = index < rssiMaxs.Count ? rssiMaxs[index] : 0;
                        foreach (string listSsid in ssids)
                        {
                            // Only the first scan entry with this name and an in-range RSSI
                            // counts, so repeated scan lines for one SSID add at most one success;
                            // i keeps rssis aligned with ssids.
                            if (s.Equals(listSsid) && rssis[i] >= rssiMin && rssis[i] <= rssiMax)
                            {
                                // resultRssis stays null when nothing matches, and callers receive
                                // that null.
                                if (resultRssis == null)
                                {
                                    resultRssis = new List<int>();
                                }
                                resultRssis.Add(rssis[i]);
                                successCount++;
                                break;
                            }
                            i++;
                        }
                        index++;
                    }
                }
            }
            //return
            if (successCount < toSuccessCount)
            {
                return 1;
            }
            else 
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Splits the scan reply held in RecvAllData into parallel SSID and RSSI lists and returns
        /// true when GetNetTestResult returns 0.
        /// </summary>
        private bool NetTest(out List<int> outRssis)
        {
            List<string> ssids = new List<string>();
            List<int> rssis = new List<int>();
            outRssis = null;
            this.log.Info(_workingObject.PortName + " WScan Result: " + _atHelper.RecvAllData);
            foreach (string s in _atHelper.RecvAllData.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] vs = s.Split(',');
                // The first line with fewer than six comma fields ends parsing, so any later lines
                // are ignored.
                if (vs.Length < 6)
                    break;
                var ssid = vs[4];
                
                // A quoted SSID loses its first and last characters, so "Lab" in quotes becomes
                // Lab.
                if (ssid.StartsWith("\""))
                {
                    ssid = ssid.Substring(1, ssid.Length - 2);
                }
                ssids.Add(ssid);
                // The field at index 5 must parse as an integer; otherwise int.Parse throws, and
                // DoTest closes the port and rethrows.
                int rssi = int.Parse(vs[5]);
                rssis.Add(rssi);
            }
            //return 
            return 0 == GetNetTestResult(ssids, rssis,out outRssis);
        }

        /// <summary>
        /// TestType 0 scans with Wscan(3) and judges the reply here, 1 passes SsidList, PwdList and
        /// ApCount to DoJoinNetTest, and 2 uses DoAutoJoinNetTest; any other value leaves
        /// ErrNoNetTest.
        /// </summary>
        private ErrType wifiTest()
        {
            ErrType result = ErrType.ErrNoNetTest;
            if (TestType == 0)
            {
                int errtype = _atHelper.Wscan(3);
                if (errtype == 0)
                {
                    List<int> rssis;
                    var ret = NetTest(out rssis);
                    result = ret ? ErrType.ErrNetTestSucess : ErrType.ErrNetTest;
                    // The matched RSSIs are reported even when the check fails, so TestResults may
                    // be null or hold fewer values than required.
                    ResultRectInfo info = new ResultRectInfo();
                    info.TestResults = rssis;
                    FwupControl.UpdateResultRectInfoCallback(info);
                }
                else result = ErrType.ErrNetTest;
            }
            else if (TestType == 1)
            {
                bool ret = _atHelper.DoJoinNetTest(this.SsidList, this.PwdList, this.ApCount);
                result = ret ? ErrType.ErrNetTestSucess : ErrType.ErrNetTest;
            }
            else if (TestType == 2)
            {
                bool ret = _atHelper.DoAutoJoinNetTest();
                result = ret ? ErrType.ErrNetTestSucess : ErrType.ErrNetTest; 
            }
            return result;
        }        
    }
}
