/*
 * Runs a Wi-Fi check over AT commands on the device port and reports progress to the result
 * display. DoTest opens the port, marks the test as running, optionally sends Wleav, then calls
 * wifiTest, which picks a mode by TestType. Mode 0 scans and matches the scan against the
 * configured SSIDs and RSSI ranges through NetTest and GetNetTestResult; modes 1 and 2 hand join
 * tests to the AT helper. A pass returns 0 and marks the display as passed, and a parameter
 * ErrException propagates after the port is closed.
 */
using System;
using System.Collections.Generic;
using FirmUpdate.Common;
using System.Threading;
using System.Xml.Serialization;
using log4net;
using System.Windows.Forms;
using FirmUpdate.UI;

namespace FirmUpdate.TestCases
{
    [XmlType("WiFiTestCase")]
    public class WiFiTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("WiFiTestCase");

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
            int ret;
            ErrType err = ErrType.ErrNo;

            if (!_workingObject.Open(false))
            {
                err = ErrType.ErrOpenUart;
                return (int)err;
            }

            try
            {
                ResultRectInfo resultRectInfo = new ResultRectInfo();
                resultRectInfo.Error = ErrType.ErrNetTesting;
                FwupControl.UpdateResultRectInfoCallback(resultRectInfo);
                //Wleav
                if (this.WLEAV != 0)
                {
                    // Any nonzero result from Wleav aborts with ErrNetTest, and the finally block
                    // still closes the port.
                    if (_atHelper.Wleav() != 0)
                    {
                        err = ErrType.ErrNetTest;
                        return (int)err;
                    }
                    //sleep 200ms after "AT+WLEAV=1"
                    Thread.Sleep(200);
                }

                err = wifiTest();
                // ErrNetTest0 is ErrNoNetTest (a pass) and yields 0; ErrNetTest1 is ErrNetTest and
                // is returned unchanged.
                ret = (int)((err == ErrType.ErrNoNetTest) ? ErrType.ErrNo : err);
                // Only a pass updates the display again here; a failure returns its code without
                // touching the display in this method.
                if (ret == 0)
                {

                    resultRectInfo.Error = ErrType.ErrNoNetTest;
                    FwupControl.UpdateResultRectInfoCallback(resultRectInfo);
                }
            }
            finally
            {
                _workingObject.Close();
            }
            return ret;
        }

        public override int CancelTest()
        {
            return 0;
        }

        /// <summary>
        /// Decides pass (0) or fail (1) from parallel scan lists, where ssids[j] was seen at
        /// rssis[j]. RssiRange holds ';'-separated "min~max" pairs matched by position to the
        /// ';'-separated SsidList. The result passes when at least ApCount listed SSIDs were seen
        /// inside their range. resultRssis collects the counted RSSIs and stays null if none are
        /// counted.
        /// </summary>
        private int GetNetTestResult(List<string> ssids,  List<int> rssis, out List<int> resultRssis)
        {
            List<int> rssimin = new List<int>();
            List<int> rssimax = new List<int>();
            int min = 0;
            int max = 100;
            int cnt = 0;
            int minCnt = this.ApCount;
            resultRssis = null;
            if (!string.IsNullOrEmpty(this.RssiRange))
            {
                string[] ranges = RssiRange.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (ranges.Length == 0)
                {
                    throw new ErrException(_workingObject.PortName + ": RssiRange paramter format is invalid",ErrType.ErrParamInvalid);
                }
                foreach (string range in ranges)
                {
                    string[] values = range.Split('~');
                    if (values.Length != 2)
                    {
                        throw new ErrException(_workingObject.PortName + ": RssiRange paramter format is invalid",ErrType.ErrParamInvalid);
                    }
                    try
                    {
                        // A blank side defaults to -100 for min or 0 for max, so "-70~;~-30"
                        // yields the ranges [-70,0] and [-100,-30]; both bounds are inclusive.
                        if (!string.IsNullOrEmpty(values[0]))
                            min = int.Parse(values[0]);
                        else
                            min = -100;
                        if (!string.IsNullOrEmpty(values[1]))
                            max = int.Parse(values[1]);
                        else
                            max = 0;
                        rssimin.Add(min);
                        rssimax.Add(max);
                    }
                    catch (Exception e)
                    {
                        // A side that int.Parse rejects lands here and is rethrown as
                        // ErrParamInvalid.
                        log.Error(e);
                        throw new ErrException(_workingObject.PortName + ": RssiRange paramter format is invalid",ErrType.ErrParamInvalid);
                    }
                }
            }
            else
            {
                throw new ErrException(_workingObject.PortName + ": RssiRange paramter is Empty", ErrType.ErrParamInvalid);
            }
            // ApCount must be at least 1.
            if (minCnt <= 0)
            {
                throw new ErrException(_workingObject.PortName + ": ApCount paramter is invalid", ErrType.ErrParamInvalid);
            }
            else
            {
                // With no SsidList nothing is counted, so cnt stays 0 and the result is a fail.
                if (!string.IsNullOrEmpty(this.SsidList))
                {
                    string[] ssidNeedCheck = SsidList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ssidNeedCheck.Length == 0)
                    {
                        throw new ErrException(_workingObject.PortName + ": SsidList paramter format is invalid",ErrType.ErrParamInvalid);
                    }
                    if (ssidNeedCheck.Length < minCnt)
                    {
                        throw new ErrException(_workingObject.PortName + ": ApCount is too large", ErrType.ErrParamInvalid);
                    }
                    // Extra ranges beyond the SSID count are ignored, while fewer ranges than
                    // SSIDs is rejected.
                    if (rssimin.Count < ssidNeedCheck.Length || rssimax.Count < ssidNeedCheck.Length)
                    {
                        throw new ErrException(_workingObject.PortName + ": SsidList's count is more than RssiRange's", ErrType.ErrParamInvalid);
                    }
                    int rangeIndex = 0;
                    foreach (string s in ssidNeedCheck)
                    {
                        int j = 0;
                        min = rssimin[rangeIndex];
                        max = rssimax[rangeIndex];
                        // Names are compared case-sensitively. The first in-range entry for a name
                        // counts once and ends the search, while an out-of-range entry still lets
                        // later entries with the same name count.
                        foreach (string ssid in ssids)
                        {
                            if (s.Equals(ssid))
                            {
                                if (rssis[j] >= min && rssis[j] <= max)
                                {
                                    if (resultRssis == null)
                                    {
                                        resultRssis = new List<int>();
                                    }
                                    resultRssis.Add(rssis[j]);
                                    cnt++;
                                    break;
                                }
                            }
                            j++;
                        }
                        rangeIndex++;
                    }
                }
            }

            // Example: with SsidList "a;b;c" and ApCount 2, where a is in range, b is out of range
            // and c is absent, cnt is 1 and the method returns 1.
            if (cnt >= minCnt)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Parses the text left by the last scan in _atHelper.RecvAllData into SSID and RSSI lists,
        /// and returns true when GetNetTestResult passes.
        /// </summary>
        private bool NetTest(out List<int> outRssis)
        {
            List<string> ssids = new List<string>();
            List<int> rssis = new List<int>();
            outRssis = null;
            log.Info(_workingObject.PortName + " WScan Result: " + _atHelper.RecvAllData);
            // Each CRLF-separated line is one comma-separated record; field 4 is the SSID and
            // field 5 is the RSSI.
            string[] recvs = _atHelper.RecvAllData.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string oneline in recvs)
            {
                string[] temps = oneline.Split(',');
                // Stops at the first line with fewer than six fields, so no later lines are read.
                if (temps.Length < 6)
                {
                    break;
                }
                string ssid = temps[4];
                // Drops the first and last character of a quoted SSID, so a quoted "home" becomes
                // home.
                if (ssid.StartsWith("\""))
                {
                    ssid = ssid.Substring(1, ssid.Length - 2);
                }
                ssids.Add(ssid);
                // A non-numeric RSSI field throws out of int.Parse, and that exception ends the
                // test.
                int rssi = int.Parse(temps[5]);
                rssis.Add(rssi);
            }
            return 0 == GetNetTestResult(ssids, rssis,out outRssis);
        }


        /// <summary>
        /// Maps the chosen mode to ErrNetTest0 on a pass or ErrNetTest1 on a fail; any TestType
        /// other than 0, 1 or 2 throws ErrParamInvalid.
        /// </summary>
        private ErrType wifiTest()
        {
            // A scan that fails leaves ErrNetTest.
            ErrType err = ErrType.ErrNetTest;
            if (this.TestType == 0)
            {
                // wscan
                int ret = _atHelper.Wscan(3);
                if (ret == 0)
                {
                    List<int> rssis;
                    bool ok = this.NetTest(out rssis);
                    err = ok ? (ErrType.ErrNetTest0) : ErrType.ErrNetTest1;
                    //show results
                    ResultRectInfo resultInfo = new ResultRectInfo();
                    // The RSSI list is shown even when the match fails, and it is null when
                    // nothing was counted.
                    resultInfo.TestResults = rssis;
                    FwupControl.UpdateResultRectInfoCallback(resultInfo);
                }
            }
            else if (this.TestType == 1)
            {
                // Passes the raw SsidList and PwdList strings and ApCount on, without the parsing
                // used for scans.
                bool ok = _atHelper.DoJoinNetTest(this.SsidList,this.PwdList,this.ApCount);
                err = (ok ? (ErrType.ErrNetTest0) : ErrType.ErrNetTest1);
            }
            else if (this.TestType == 2)
            {
                bool ok = _atHelper.DoAutoJoinNetTest();
                err = (ok ? (ErrType.ErrNetTest0) : ErrType.ErrNetTest1);
            }else{
                throw new ErrException(_workingObject.PortName + ": TestType is invalid",ErrType.ErrParamInvalid);
            }
            return err;
        }

    }
}
