/*
 * Switches a device's serial link to a configured baud rate as one test step, returning an ErrType
 * code as an int.
 */
using System.Xml.Serialization;

using FirmUpdate.Common;

namespace FirmUpdate.TestCases
{
    /// <summary>
    /// 变换波特率
    /// </summary>
    [XmlType("BaudRateTestCase")]
    public class BaudRateTestCase : TestCase
    {
        #region xml信息

        /// <summary>
        /// 波特率.
        /// </summary>
        [XmlElement("BaudRate")]
        public int BaudRate { get; set; }

        #endregion

        private log4net.ILog log = log4net.LogManager.GetLogger("BaudRateTestCase");

        /// <summary>
        /// Opens the port with Open(true), asks W800RomUtils to change to BaudRate, and returns
        /// ErrNo on success or ErrOpenUart or ErrChangeBuad on failure; the finally closes the port
        /// on every exit, including when the non-positive BaudRate check throws an ErrException,
        /// which is not caught here and reaches the caller.
        /// </summary>
        public override int DoTest()
        {
            ErrType ret = ErrType.ErrNo;

            try
            {
                if (BaudRate <= 0)
                {
                    throw new ErrException(_workingObject.PortName + ": BaudRate invalid", ErrType.ErrParamInvalid);
                }

                if (!_workingObject.Open(true))
                {
                    ret = ErrType.ErrOpenUart;
                    log.Error(_workingObject.PortName + ": Open Uart error!");
                    return (int)ret;
                }

                W800RomUtils w800Device = new W800RomUtils();
                w800Device.WorkingObject = _workingObject;

                // 更改波特率
                if (w800Device.ChangeBaud(BaudRate) != 0)
                {
                    ret = ErrType.ErrChangeBuad;
                    log.Error(_workingObject.PortName + ": Change Buad error!");
                    return (int)ret;
                }
            }
            finally
            {
                _workingObject.Close();
            }

            return (int)ret;
        }

        /// <summary>
        /// There is nothing in progress to stop, so cancelling always reports 0.
        /// </summary>
        public override int CancelTest()
        {

            return 0;
        }

    }
}
