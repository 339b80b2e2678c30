/*
 * Makes sure a device carries a device ID: it reads the ID stored at a configured location and, if
 * none is there, takes the next ID from a data file and writes it to the device. Either way the ID
 * in use is passed to FwupControl.UpdateResultRectInfoCallback, and DoTest returns 0 or an ErrType
 * code.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;

using FirmUpdate.Common;
using FirmUpdate.UI;

namespace FirmUpdate.TestCases
{
    /// <summary>
    /// 写设备ID的测试流程
    /// </summary>
    [XmlType("WriteDevIdTestCase")]
    public class WriteDevIdTestCase : TestCase
    {
        #region xml字段

        /// <summary>
        /// DeviceID数据存储文件.
        /// </summary>
        [XmlElement("DeviceIdFile")]
        public string DeviceIdFile { get; set; }

        /// <summary>
        /// 写入ID的位置.
        /// </summary>
        [XmlElement("DeviceIdLocation")]
        public string DeviceIdLocation { 
            // The location is held as a uint but exchanged with XML as a bare hex string: "1A"
            // parses to 26 and 26 is written back as "1A"; a "0x" prefix is not accepted by
            // NumberStyles.HexNumber and makes uint.Parse throw.
            get { return _deviceIdLocation.ToString("X"); } 
            set { _deviceIdLocation = uint.Parse(value,System.Globalization.NumberStyles.HexNumber); } 
        }
        private uint _deviceIdLocation;

        /// <summary>
        /// 写入ID的长度.
        /// </summary>
        [XmlElement("DeviceIdLength")]
        public int DeviceIdLength { get; set; }

        #endregion

        private log4net.ILog log = log4net.LogManager.GetLogger("WriteDevIdTestCase");

        public override int DoTest()
        {
            // The port is opened with Open(false) before the try, so a failed open returns
            // ErrOpenUart without reaching the finally that closes it.
            if (!_workingObject.Open(false))
            {
                return (int)ErrType.ErrOpenUart;
            }

            try
            {
                var resultInfo = new ResultRectInfo();

                // Read DeviceID
                string devId = AtHelper.ReadDevId(_deviceIdLocation, DeviceIdLength);

                // An empty read means no ID is stored yet; only then is an ID taken from the file,
                // so a device that already has one keeps it and no file entry is used.
                if (string.IsNullOrEmpty(devId))
                {
                    // Read from DeviceID file

                    devId = GetDeviceId();

                    if (!string.IsNullOrEmpty(devId))
                    {
                        // Write DeviceID to device

                        AtHelper.WriteDevId(devId,_deviceIdLocation, DeviceIdLength);

                        resultInfo.DeviceId = devId;
                        FwupControl.UpdateResultRectInfoCallback(resultInfo);
                    }
                    else
                    {
                        // GetDeviceId has already shown a message to the user, and returning here
                        // still closes the port in the finally.
                        return (int)ErrType.ErrHasNoDeviceId;
                    }
                }
                else
                {
                    resultInfo.DeviceId = devId;
                    FwupControl.UpdateResultRectInfoCallback(resultInfo);
                }
            }
            catch (ErrException e)
            {
                log.Error(e.Message, e);
                return (int)e.Error;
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

        #region 私有函数.

        /// <summary>
        /// DeviceID数据读取器.
        /// </summary>
        private string GetDeviceId()
        {
            string devid = "";
            // Any failure to open or read the data file is logged and swallowed, leaving devid
            // empty so the caller treats it as having no ID; the user is told by a message box
            // before the empty string is returned.
            try
            {
                var mgr = LocalDataHelper.GetInstance(DeviceIdFile);
                devid = mgr.GetLine();
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }

            if (string.IsNullOrEmpty(devid))
            {
                ShowMessageBox("Has no more DeviceId!");
            }

            return devid;
        }
        #endregion

    }
}
