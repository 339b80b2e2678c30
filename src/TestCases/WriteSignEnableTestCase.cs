/*
 * Clears the result display, opens the port with Open(true) and passes Enable to
 * W800RomUtils.writeSignEnable. It returns 0 on success, the code of an ErrException, or -1 for
 * any other exception. The finally block closes the port on every path, even when the open failed.
 */
using System;
using System.Xml.Serialization;
using log4net;
using FirmUpdate.Common;

namespace FirmUpdate.TestCases
{
    [XmlType("WriteSignEnableTestCase")]
    public class WriteSignEnableTestCase : TestCase
    {
        ILog log = LogManager.GetLogger("WriteSignEnableTestCase");
        [XmlElement("Enable")]
        public int Enable { get; set; }

        public override int DoTest()
        {

            try
            {
                //clear message
                FwupControl.ClearResultRectText();
                if (!_workingObject.Open(true))
                {
                    // This throw is caught below, so a failed open returns ErrOpenUart.
                    throw new ErrException(_workingObject.PortName + ": Open uart failed!", ErrType.ErrOpenUart);
                }
                W800RomUtils util = new W800RomUtils();
                util.WorkingObject = _workingObject;
                util.writeSignEnable(this.Enable);

            }
            catch (ErrException ex)
            {
                log.Error(ex.Message, ex);
                return (int)ex.Error;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return -1;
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
    }
}
