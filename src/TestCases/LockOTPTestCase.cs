/*
 * Runs one test step that sends the lock-OTP special command to a device over the working serial
 * port and checks its replies. DoTest clears the result display, opens the port with isReset true
 * so replies are read directly, then performs the exchange and closes the port in every case. It
 * returns ErrType.ErrNo on success, the ErrType code of an ErrException, or -1 for any other
 * exception.
 */
using FirmUpdate.Common;
using System;
using System.Xml.Serialization;

namespace FirmUpdate.TestCases
{
    [XmlType("LockOTPTestCase")]
    public class LockOTPTestCase : TestCase
    {
        log4net.ILog log = log4net.LogManager.GetLogger("LockOTPTestCase");

        public override int DoTest()
        {
            try
            {
                FwupControl.ClearResultRectText();
                if (!this._workingObject.Open(true))
                {
                    throw new ErrException(this._workingObject.PortName + ": Open uart failed!",
                            ErrType.ErrOpenUart);
                }
                LockOTP();
            }
            catch (ErrException e)
            {
                log.Error(e.Message, e);
                return (int)e.Error;
            }
            catch (Exception e)
            {
                log.Error(e);
                return -1;
            }
            finally
            {
                this._workingObject.Close();
            }
            return (int)ErrType.ErrNo;
        }

        public override int CancelTest()
        {
            return (int)ErrType.ErrNo;
        }

        private void LockOTP()
        {
            int reply;
            SpecialCmd specialCmd = new SpecialCmd();
            byte[] cmdData = new byte[9];
            specialCmd.tls_test_specialcmd((byte)SpCmd.SPCMD_LOCK_OTP, null, 0, ref cmdData);
            // Stale bytes are discarded so the next ReadByte sees only the device's fresh prompt.
            this._workingObject.RXClear();
            reply = this._workingObject.ReadByte();
            // The device must send 'C' before the command goes out; any other byte fails the step
            // with ErrLockOTP. A read timeout surfaces as a general exception, so DoTest returns
            // -1.
            if (reply != 'C')
                throw new ErrException(this._workingObject.PortName + ": Lock OTP failed!",
                            ErrType.ErrLockOTP);
            // The 9-byte packet built above is sent whole, and a second 'C' confirms the command.
            this._workingObject.Send(cmdData, 0, 9);

            reply = this._workingObject.ReadByte();
            if (reply != 'C')
                throw new ErrException(this._workingObject.PortName + ": Lock OTP failed!",
                            ErrType.ErrLockOTP);
        }
    }
}
