/*
 * Switches a device's serial link to a new baud rate as one test step. DoTest opens the working
 * object's port and has ChangeBaud send a special command carrying the four-byte rate. ChangeBaud
 * then sets the local port to the same rate. The port is closed afterwards, and failures map to
 * ErrType codes returned as int.
 */
using System;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace FirmUpdate
{
    [XmlType("BaudRateTestCase")]
    public class BaudRateTestCase : TestCase
    {
        [XmlElement("BaudRate")]
        public int BaudRate { get; set; }

        public override int DoTest()
        {
            ErrType rtn = ErrType.ErrNo;
            if (!_workingObject.Open(true))
            {
                rtn = ErrType.ErrOpenUart;
            }
            else if (ChangeBaud(BaudRate) != 0)
            {
                rtn = ErrType.ErrUnknow;
            }

            // Close runs on every path, including when Open failed, so the port is never left open
            // by this test.
            _workingObject.Close();
            
            return (int)rtn;
        }

        public override int CancelTest()
        {
            return 0;
        }

        private int ChangeBaud(int baud)
        {
            Boolean bResult;
            SpecialCmd specialCmd = new SpecialCmd();
            int len = 4;
            byte[] outbuf = new byte[len + 9];
            // The rate goes in as four bytes in the machine's byte order, and outbuf is sized for
            // that payload plus 9 more bytes, which the helper fills through ref.
            specialCmd.tls_test_specialcmd(49, BitConverter.GetBytes(baud), len, ref outbuf);
            // Received bytes are cleared before sending, so later reads see only traffic after
            // this command.
            _workingObject.RXClear();
            
            bResult = _workingObject.Send(outbuf, 0, len + 9);
            if (!bResult)
            {
                 return -1;
            }
            // Waits 100 ms after sending before the local rate changes, so the command can leave
            // at the old rate before the port switches.
            System.Threading.Thread.Sleep(100);
            _workingObject.BaudRate = baud;
            return 0;
        }
    }
}
