/*
 * Waits on a serial link for the receiver's start signal of a CRC-mode transfer. DoTest opens the
 * working object in reset mode and polls it with Read, looking only at the first byte of each
 * read. A 'C' or NAK counts as the signal and ends the wait with success. Two CAN bytes in a row
 * answer with ACK and end with ErrTransferData. The wait also ends when RetryTimes passes run out
 * or when CancelTest clears the shared isEnable flag.
 */
using System;
using System.Xml.Serialization;
using System.IO.Ports;
using log4net;

namespace FirmUpdate
{
    [XmlType("CCCModeTestCase")]
    public class CCCModeTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("CCCModeTestCase");

        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte CAN = 0x18;
        private const byte NAK = 0x15;
        private const byte CTRLZ = 0x1A;
        private const byte ESC = 0x1b;

        [XmlElement("RetryTimes")]
        public int RetryTimes { get; set; }

        /// <summary>
        /// Shared between DoTest's loop, which checks it once per pass, and CancelTest, which
        /// clears it; DoTest sets it back to true at the start of every run.
        /// </summary>
        private bool isEnable = true;

        public override int DoTest()
        {
            ErrType error = ErrType.ErrNo;
            // Only element 0 is examined after each read, so any further bytes returned by the
            // same read are dropped.
            byte[] received = new byte[1030]; //一次接收的数据
            int errCount = 0;  //连续帧错误次数
            bool isGetC = false;
            int retryTimes = this.RetryTimes;
            this.isEnable = true;

            // Passing true opens the port without the DataReceived handler, so bytes stay in the
            // driver for the Read calls below.
            if (!_workingObject.Open(true))
            {
                error = ErrType.ErrOpenUart;
            }
            else
            {
                bool finished = false;
                while (this.isEnable)
                {
                    try
                    {
                        // Read blocks until at least one byte arrives or the port's read timeout
                        // expires; the TimeoutException in that case is swallowed below, and the
                        // pass still counts toward RetryTimes.
                        if(_workingObject.Read(received, 0, received.GetLength(0)) > 0)
                        {
                            log.Debug("byte = "+received[0]);

                            switch (received[0])
                            {
                                case NAK:  //CRC方式下收到NAK，仍然发送CRC方式
                                    errCount = 0;
                                    isGetC = true;
                                    break;
                                case CAN:  //收到CAN,认为远方要求中止传送
                                    errCount = 0;
                                    // A second single-byte read overwrites received[0]; if it is
                                    // not a second CAN, that byte is discarded and the loop
                                    // carries on.
                                    if ((_workingObject.Read(received, 0, 1) > 0) && (received[0] == CAN))
                                    {
                                        _workingObject.Send(new byte[]{ACK}, 0, 1);
                                        error = ErrType.ErrTransferData;
                                        finished = true;
                                    }
                                    break;
                                case 0x43:  //收到'C'
                                    errCount = 0;
                                    isGetC = true;
                                    break;
                                default:
                                    errCount++;
                                    break;
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        // no data receive
                    }
                    catch
                    {
                        error = ErrType.ErrOpenUart;
                        finished = true;
                    }

                    // Checked before the retry count so that a CAN abort or port failure keeps its
                    // own error code.
                    if (finished)
                    {
                        break;
                    }
                    
                    // A RetryTimes of 0 or less means wait until cancelled. A value of N gives up
                    // after N passes without 'C' or NAK; one on the N-th pass still counts.
                    if (retryTimes > 0)
                    {
                        // Example with RetryTimes 3: the passes leave 2, 1, then 0, and on that
                        // third pass a missing 'C' gives ErrTransferData.
                        retryTimes--;
                        if(retryTimes == 0 && !isGetC)
                        {
                            error = ErrType.ErrTransferData;
                            break;
                        }
                    }
                    
                    if(isGetC)
                    {
                        FwupControl.UpdateResultRectInfoCallback(null);
                        break; // we got 'C', Returns now
                    }
                }
                
            }
            // Runs on every exit path, including a failed Open, a cancel and a CAN abort.
            _workingObject.Close();
            return (int)error;
        }

        public override int CancelTest()
        {
            this.isEnable = false;
            return 0;
        }
    }
}
