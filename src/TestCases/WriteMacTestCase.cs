/*
 * Reads the module's current MAC. When WriteMacAlways is 1 or the MAC reads as all F's, it takes a
 * new one from MacFile, writes it with SPCMD_WR_MAC and verifies it by reading it back. The old
 * and new MAC go into a new FwupControl.UpdateResult, and ShowMac decides what
 * UpdateResultRectInfoCallback displays. ErrException codes become the return value, and once the
 * port is open it is closed in every case.
 */
using System;
using System.IO;
using System.Text;
using FirmUpdate.Common;
using FirmUpdate.UI;

namespace FirmUpdate.TestCases
{
    using System.Xml.Serialization;
    using log4net;

    [XmlType("WriteMacTestCase")]
    public class WriteMacTestCase : TestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("WriteMacTestCase");
        [XmlElement("WriteMacAlways")]
        public int WriteMacAlways
        {
            get;
            set;
        }
        [XmlElement("ShowMac")]
        public int ShowMac
        {
            get;
            set;
        }
        [XmlElement("MacFile")]
        public String MacFile
        {
            get;
            set;
        }
        [XmlElement("SortEnable")]
        public int SortEnable
        {
            get;
            set;
        }
        public override int DoTest()
        {
            string readMac;
            string macResult = "";
            if (!_workingObject.Open(true))
            {
                return (int)ErrType.ErrOpenUart;
            }
            try
            {
                // A wrong reply prefix throws ErrMacRead here, which skips the write and returns
                // that code.
                readMac = readMacAddr();
                FwupControl.UpdateResult = new UpdateResult();
                FwupControl.UpdateResult.OldMAC = readMac;

                // The all-F comparison ignores case; any other MAC is kept unless WriteMacAlways
                // is 1.
                if (WriteMacAlways == 1 || readMac.ToUpper().Equals("FFFFFFFFFFFF"))
                {

                    //get mac from file
                    String mac = GetMacAddr();
                    if (String.IsNullOrEmpty(mac))
                    {
                        throw new ErrException(_workingObject.PortName+": Get MAC from file failed!", ErrType.ErrMacWrite);
                    }
                    //write mac
                    FwupControl.UpdateResult.NewMAC = mac;
                    writeMacAddr(mac);

                    log.Info(String.Format("Write Mac success, old mac: {0}, new mac: {1}",readMac,mac));
                    macResult = mac;
                }
                // show mac you are reading
                ResultRectInfo rectInfo = new ResultRectInfo();
                // With ShowMac 1, the display shows the newly written MAC, or the read one when
                // nothing was written; otherwise it is blank.
                if (ShowMac == 1)
                {
                    rectInfo.Mac = String.IsNullOrEmpty(macResult) ? readMac : macResult;
                }
                else
                    rectInfo.Mac = "";
                FwupControl.UpdateResultRectInfoCallback(rectInfo);
                log.Info(_workingObject.PortName+": Read Mac " + readMac);
            }
            catch (ErrException err)
            {
                log.Error(err.Message, err);
                return (int)err.Error;
            }
            finally
            {
                _workingObject.Close();
            }

            return 0;
        }
        public override int CancelTest()
        {
            return 0;
        }
        private String GetMacAddr()
        {
            String mac = "";
            try
            {
                if (String.IsNullOrEmpty(MacFile) || !File.Exists(MacFile))
                {
                    log.Error(_workingObject.PortName + ": MacFile is not exists");
                    throw new ErrException(_workingObject.PortName+": MacFile is not exists", ErrType.ErrParamInvalid);
                }
                LocalDataHelper helper = LocalDataHelper.GetInstance(MacFile);
                if (WriteMacAlways == 1 && SortEnable == 1)
                {
                    // The positioned GetLine(LayoutIndex, ComsCount) is used only when both
                    // WriteMacAlways and SortEnable are 1.
                    mac = helper.GetLine(FwupControl.LayoutIndex,FwupControl.ComsCount);
                }
                else
                {
                    mac = helper.GetLine();
                }
            }
            finally
            {
                // This also runs while the missing-file exception is leaving; mac is still empty
                // then, so that case shows the message too.
                if (String.IsNullOrEmpty(mac))
                {
                    ShowMessageBox("Has no more ProductDevice!");
                }
            }
            return mac;
        }
        /// <summary>
        /// read mac
        /// </summary>
        /// <returns> @string mac address</returns>
        private String readMacAddr()
        {
            String mac = "";
            Byte[] recvBuf = new Byte[1030];
            int curLen = 0;

            _workingObject.RXClear();
            //read only buffer
            Byte[] data = new Byte[] { 0x21, 0x06, 0x00, 0xea, 0x2d, 0x38, 0x00, 0x00, 0x00 };
            _workingObject.Send(data, 0, 9);

            // Waits for at least 16 bytes: a 4-character prefix and 12 MAC characters.
            while (curLen < 16)
            {
                curLen += _workingObject.Read(recvBuf, curLen, recvBuf.GetLength(0) - curLen);
            }
            String status = Encoding.ASCII.GetString(recvBuf, 0, 4);
            log.Info(_workingObject.PortName + ": Recv " + status);
            // The prefix is accepted in either letter case, and characters 4 to 15 are returned as
            // the MAC text.
            if (status != "Mac:" && status != "MAC:")
            {
                throw new ErrException(_workingObject.PortName+": Read Mac error!", ErrType.ErrMacRead);
            }
            mac = Encoding.ASCII.GetString(recvBuf, 4, 12);
            return mac;
        }
        /// <summary>
        /// writemac
        /// </summary>
        private int writeMacAddr(String mac)
        {

            int len = 6;
            SpecialCmd specialCmd = new SpecialCmd();
            byte[] data = new byte[len];
            for (int i = 0; i < len; i++)
            {
                // Each pair of hex characters becomes one byte, so '0A1B2C3D4E5F' gives 0x0A
                // through 0x5F. Non-hex text throws FormatException, and a string under 12
                // characters throws ArgumentOutOfRangeException; neither is an ErrException.
                data[i] = (byte)Convert.ToInt32(mac.Substring(i * 2, 2), 16);
            }
            byte[] buf = new byte[len + 9];
            specialCmd.tls_test_specialcmd((byte)SpCmd.SPCMD_WR_MAC, data, len, ref buf);
            _workingObject.RXClear();
            _workingObject.Send(buf, 0, len + 9);
            // Here the only 'C' is expected after sending, and any other byte throws ErrMacWrite.
            int rc = _workingObject.ReadByte();
            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Write MAC failed!", ErrType.ErrMacWrite);
            }
            String readmac = readMacAddr();

            // The written MAC must read back equal, ignoring case.
            if (String.IsNullOrEmpty(mac) || (!mac.ToUpper().Equals(readmac.ToUpper())))
            {
                throw new ErrException(_workingObject.PortName+": Read MAC is not correct!", ErrType.ErrMacWrite);
            }
            return 0;
        }

    }
}
