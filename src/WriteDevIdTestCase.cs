/*
 * Makes sure the device holds a device ID at a configured flash location. DoTest reads the ID
 * there first and, only when it is empty, takes the next unused line from DeviceIdFile through
 * LocalDataHelper and writes it to the device. Either way the ID is reported through FwupControl.
 * When the file has no line left, the user is told and ErrDevIdFormat is returned.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Windows.Forms;
using log4net;

namespace FirmUpdate
{
    [XmlType("WriteDevIdTestCase")]
    public class WriteDevIdTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("WriteDevIdTestCase");
        /// <summary>
        /// The binary form of DeviceIdLocation, parsed when the XML value is set.
        /// </summary>
        private uint _deviceIdLocation;
        [XmlElement("DeviceIdFile")]
        public string DeviceIdFile { get; set; }
        [XmlElement("DeviceIdLocation")]
        public string DeviceIdLocation
        {
            get
            {
                return _deviceIdLocation.ToString("X");
            }
            set
            {
                // HexNumber accepts bare hex digits only, so "8000" gives 0x8000 while a "0x"
                // prefix throws during deserialization; the getter writes the value back in
                // uppercase without leading zeros.
                _deviceIdLocation = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        [XmlElement("DeviceIdLength")]
        public int DeviceIdLength { get; set; }

        public override int DoTest()
        {
            if (!_workingObject.Open())
            {
                return (int)ErrType.ErrOpenUart;
            }
            try
            {
                ResultRectInfo resultInfo = new ResultRectInfo();
                string DeviceId = AtHelper.ReadDevId(_deviceIdLocation, DeviceIdLength);
                // An existing ID is kept and reported as it is; a new one is written only when the
                // read comes back empty.
                if (string.IsNullOrEmpty(DeviceId))
                {
                    DeviceId = this.GetDeviceId();
                    if (!string.IsNullOrEmpty(DeviceId))
                    {
                        // Success is judged only by the absence of an ErrException, since the
                        // result of this call is not examined.
                        AtHelper.WriteDevId(DeviceId, _deviceIdLocation, DeviceIdLength);
                        resultInfo.DeviceId = DeviceId;
                        FwupControl.UpdateResultRectInfoCallback(resultInfo);
                    }
                    else
                    {
                        return (int)ErrType.ErrDevIdFormat;
                    }
                }
                else
                {
                    resultInfo.DeviceId = DeviceId;
                    FwupControl.UpdateResultRectInfoCallback(resultInfo);
                }
            }
            catch (ErrException ex)
            {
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

        /// <summary>
        /// Takes the shared LocalDataHelper for DeviceIdFile, so each ID handed out is recorded in
        /// that file's .backup before it is written to the device; an empty string means the file
        /// ran out or reading failed.
        /// </summary>
        private string GetDeviceId()
        {
            string DeviceId = "";
            try
            {
                LocalDataHelper tester = LocalDataHelper.GetInstance(this.DeviceIdFile);
                DeviceId = tester.GetLine();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            if (string.IsNullOrEmpty(DeviceId))
            {
                ShowMessageBox("Has no more DeviceId!");
            }

            return DeviceId;
        }
    }
}
