/*
 * Reads a device's MAC address over the working serial connection. Depending on configuration, it
 * replaces the MAC with the next one from a file and verifies it by reading back. It then reports
 * the MAC to the result display. DoTest opens the port, reads the current MAC and, if required,
 * gets and writes a new one, closing the port in finally. Failures travel as ErrException and come
 * back as the exception's error code.
 */
using System;
using System.Text;
using log4net;

namespace FirmUpdate
{
    [System.Xml.Serialization.XmlType("WriteMacTestCase")]
    public class WriteMacTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("WriteMacTestCase");

        public WriteMacTestCase()
        {

        }

        [System.Xml.Serialization.XmlElement("WriteMacAlways")]
        public int WriteMacAlways { get; set; }

        [System.Xml.Serialization.XmlElement("ShowMac")]
        public int ShowMac { get; set; }

        [System.Xml.Serialization.XmlElement("MacFile")]
        public string MacFile { get; set; }

        [System.Xml.Serialization.XmlElement("SortEnable")]
        public int SortEnable { get; set; }

        public override Int32 DoTest()
        {
            string mac = "";
            string newMac = "";
            // An open failure returns 1 before anything is sent.
            if (!_workingObject.Open(true))
            {
                return 1;
            }

            try
            {
                mac = readMacAddr();

                // A device whose MAC reads as twelve F characters is written even when
                // WriteMacAlways is off.
                if (WriteMacAlways == 1 || (mac).ToUpper().Equals("FFFFFFFFFFFF"))
                {
                    newMac = GetMacAddr();
                    if (string.IsNullOrEmpty(newMac))
                    {
                        throw new ErrException("Get MAC from file failed!", ErrType.ErrMacWrite);
                    }

                    writeMacAddr(newMac);

                    log.Info(string.Format("Write Mac success, old mac: {0}, new mac: {1}", mac, newMac));
                }

                ResultRectInfo ret = new ResultRectInfo();
                if (ShowMac == 1)
                {
                    // Shows the newly written MAC if one was written, otherwise the MAC that was
                    // read.
                    ret.Mac = string.IsNullOrEmpty(newMac) ? mac : newMac;
                }
                else
                {
                    ret.Mac = "";
                }
                
                FwupControl.UpdateResultRectInfoCallback(ret);

                log.Info(_workingObject.PortName + ": Read Mac " + mac);
            }
            catch (ErrException ex)
            {
                // Only ErrException is turned into a return code; other exceptions pass out after
                // finally closes the port.
                log.Error(ex.Message, ex);
                return (int)ex.Error;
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

        string GetMacAddr()
        {
            string mac = "";
            try
            {
                LocalDataHelper helper = LocalDataHelper.GetInstance(MacFile);
                // The line choice depends on the port's layout position only when both
                // WriteMacAlways and SortEnable are 1; otherwise the next line is taken.
                if (WriteMacAlways == 1 && SortEnable == 1)
                {
                    mac = helper.GetLine(FwupControl.LayoutIndex, FwupControl.ComsCount);
                }
                else
                {
                    mac = helper.GetLine();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            // An empty or failed read returns null, which DoTest turns into ErrMacWrite.
            if (string.IsNullOrEmpty(mac))
            {
                ShowMessageBox("Has no more ProductDevice!");
                return null;
            }

            return mac;

        }

        string readMacAddr()
        {
            string mac = "";
            byte[] data = new byte[1030];

            _workingObject.RXClear();
            _workingObject.Send(new byte[] { 0x21, 0x06, 0x00, 0xEA, 0x2D, 0x38, 0, 0, 0 }, 0, 9);
            int count = 0;
            // Waits for at least 16 bytes: a 4-character prefix followed by 12 MAC characters.
            while (count < 16)
            {
                count += _workingObject.Read(data, count, data.GetLength(0) - count);
            }

            string ret = Encoding.ASCII.GetString(data, 0, 4);

            log.Info(_workingObject.PortName + ": Recv " + ret);
            // Accepts the prefix in either "Mac:" or "MAC:" form.
            if (ret != "Mac:" && ret != "MAC:")
            {
                throw new ErrException("Read Mac error!", ErrType.ErrMacRead);
            }

            mac = Encoding.ASCII.GetString(data, 4, 12);

            return mac;
        }


        /// <summary>
        /// Converts the 12 hex characters into 6 bytes, e.g. "A1B2C3D4E5F6" becomes A1 B2 C3 D4 E5
        /// F6. It wraps them with command 0x37 into a 15-byte frame and requires the device to
        /// answer 'C'. It then reads the MAC back to confirm it.
        /// </summary>
        int writeMacAddr(string mac)
        {
            int macLen = 6;
            SpecialCmd specialCmd = new SpecialCmd();
            byte[] data = new byte[macLen];

            for (int count = 0; count < macLen; count++)
            {
                data[count] = (byte)Convert.ToInt32(mac.Substring(count * 2, 2), 16);
            }
            byte[] buffer = new byte[macLen + 9];
            specialCmd.tls_test_specialcmd(0x37, data, macLen, ref buffer);

            _workingObject.RXClear();
            _workingObject.Send(buffer, 0, macLen + 9);
            int backCode = _workingObject.ReadByte();
            if (backCode != 'C')
            {
                throw new ErrException("Write MAC failed!", ErrType.ErrMacWrite);
            }
            string readMac = readMacAddr();

            // The read-back check ignores case, so "a1b2c3d4e5f6" matches "A1B2C3D4E5F6".
            if (string.IsNullOrEmpty(mac) || !mac.ToUpper().Equals(readMac.ToUpper()))
            {
                throw new ErrException("Read MAC is not correct!", ErrType.ErrMacWrite);
            }

            return 0;

        }
    }
}
