/*
 * Polls the serial port for the module's handshake and classifies each successful Read by its
 * first byte. A 'C' or NAK adds to a count, and two CAN bytes in a row end the test with an ACK
 * sent back. Three counted reads end it with success, after the result display is cleared through
 * UpdateResultRectInfoCallback(null). RetryTimes bounds the polling rounds, and CancelTest ends
 * the loop with ErrNo.
 */
using System;
using System.IO.Ports;
using FirmUpdate.Common;
using FirmUpdate.UI;
using log4net;

namespace FirmUpdate.TestCases
{
    using System.Xml.Serialization;

    [XmlType("CCCModeTestCase")]
    public class CCCModeTestCase : TestCase
    {
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte CAN = 0x18;
        private const byte NAK = 0x15;
        private const byte CTRLZ = 0x1A;
        private const byte ESC = 0x1B;

        private log4net.ILog log = log4net.LogManager.GetLogger("CCCModeTestCase");
        private bool isEnable = true;

        [XmlElement("RetryTimes")]
        public int RetryTimes{get; set;}
        public override int DoTest()
        {
            ErrType res = ErrType.ErrNo;
            byte[] buf = new byte[1030];
            int cccCount = 0;
            int retryTimes = RetryTimes;
            isEnable = true;

            _workingObject.IsLogEnable = false;

            if (!_workingObject.Open(true))
            {
                res = ErrType.ErrOpenUart;
                log.Error(_workingObject.PortName+": Open Uart error!");
                goto exit;
            }

            while (isEnable)
            {
                try
                {
                    // Only the first byte of each read is examined, so several 'C' bytes arriving
                    // in one read count once.
                    if (_workingObject.Read(buf, 0, buf.GetLength(0)) > 0)
                    {
                        byte first = buf[0];
                        switch (first)
                        {
                            case NAK:
                                cccCount++;
                                break;
                            case CAN:
                                // A CAN followed by any other byte is ignored and polling
                                // continues.
                                if (_workingObject.Read(buf, 0, 1) > 0 && buf[0] == CAN)
                                {
                                    _workingObject.Send(new byte[] { ACK }, 0, 1);
                                    res = ErrType.ErrTransferData;
                                    log.Error(_workingObject.PortName+": Read CAN error!");
                                    goto exit;
                                }
                                break;
                        }
                        if (first == 'C')
                        {
                            cccCount++;
                        }
                    }
                }
                catch (TimeoutException)
                { }
                catch
                {
                    res = ErrType.ErrOpenUart;
                    log.Error(_workingObject.PortName+": Unhandle error!");
                    goto exit;
                }
                // A RetryTimes of 0 or less means the polling has no limit, and N allows N
                // polling rounds; a handshake completed in the last one still succeeds.
                if (retryTimes > 0)
                {
                    if (--retryTimes == 0 && cccCount < 3)
                    {
                        res = ErrType.ErrTransferData;
                        log.Error(_workingObject.PortName+": Times over error!");
                        goto exit;
                    }
                }
                // Example: reads starting with 'C', NAK and 'C' bring the count to 3 and succeed.
                if (cccCount >= 3)
                {
                    FwupControl.UpdateResultRectInfoCallback(null);
                    goto exit;
                }
            }
// Every goto and the end of the loop lead here, so the port is closed and logging turned back on
// for success, failure and cancel alike.
exit:
            _workingObject.Close();
            _workingObject.IsLogEnable = true;
            return (int)res;
        }
        public override int CancelTest()
        {
            isEnable = false;
            return 0;
        }
    }
}
