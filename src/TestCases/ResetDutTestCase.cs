/*
 * Resets the device over its port. It opens the port, optionally switches the ROM baud rate
 * through W800RomUtils, then closes and reopens the port before sending the reset. An ErrException
 * becomes its error code and other exceptions propagate; the finally block closes the port on
 * every path after the first successful open.
 */
using FirmUpdate.Common;
using System.Xml.Serialization;
using log4net;

namespace FirmUpdate.TestCases
{
    [XmlType("ResetDutTestCase")]
    public class ResetDutTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("ResetDutTestCase");
        [XmlElement("BaudRatePostReset")]
        public int BaudRate { get; set; }

        public override int DoTest()
        {
            int ret = 0;

            if (!_workingObject.Open(true))
            {
                // Returns before the try block, so nothing closes the port on this path.
                return (int)ErrType.ErrOpenUart;
            }

            try {
                W800RomUtils util = new W800RomUtils();
                util.WorkingObject = _workingObject;
                if (BaudRate > 0)
                {
                    // Any nonzero result from ChangeBaud becomes ErrResetFail.
                    if (util.ChangeBaud(BaudRate) != 0)
                    {
                        return (int)ErrType.ErrResetFail;
                    }
                }
                _workingObject.Close();
                if (!_workingObject.Open(true))
                {
                    return (int)ErrType.ErrOpenUart;
                }
                util.resetSystem();
            }
            catch (ErrException ex)
            {
                log.Error(ex.Message,ex);
                return (int)ex.Error;
            }
            finally{
                _workingObject.Close();
            }
            return ret;
        }

        public override int CancelTest()
        {
            return 0;
        }
    }
}
