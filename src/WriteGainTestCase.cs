/*
 * An XML-configured test step that writes a gain table to the device over the serial link and
 * reads it back to check it. It parses the comma-separated hex Gain string, sends it with command
 * 0x35, then requests the table with 0x36 and compares the reply with what was sent. It returns 0
 * on success, 1 if the port will not open, and otherwise the ErrType code of the ErrException
 * thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using log4net;
using System.Windows.Forms;
namespace FirmUpdate
{
    [XmlType("WriteGainTestCase")]
    public class WriteGainTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("WriteGainTestCase");
        private byte[] gain;
        [XmlElement("Gain")]
        public string Gain { get; set; }

        public override int DoTest()
        {
            if(!this._workingObject.Open(true))
            {
                return 1;
            }
            try
            {
                // An empty or missing Gain skips all device traffic, and the test passes.
                if (!string.IsNullOrEmpty(Gain))
                {
                    byte[] buffer = new byte[1030];
                    var gainStrs = Gain.Split(new char[] { ',' });
                    int len = gainStrs.Count();
                    gain = new byte[len];
                    for (int i = 0; i < len; i++)
                    {
                        // Each entry is trimmed and any "0x" is removed before hex parsing, so
                        // "0x1A, 2b" yields 0x1A and 0x2B; text that is not hex throws a
                        // FormatException, which the ErrException handler does not catch.
                        gain[i] = (byte)Convert.ToInt32(gainStrs[i].Trim().Replace("0x", ""), 16);
                    }
                    var specialCmd = new uTils.SpecialCmd();
                    len = gain.Count();
                    var cmdBuf = new byte[len + 9];

                    specialCmd.tls_test_specialcmd(0x35, gain, len, ref cmdBuf);
                    this._workingObject.RXClear();
                    this._workingObject.Send(cmdBuf, 0, len + 9);
                    len = this._workingObject.ReadByte();
                    // The write is accepted only when the single reply byte is 0x43.
                    if (len != 0x43)
                    {
                        throw new ErrException("Write gain failed!", ErrType.ErrGainWrite);
                    }
                    Console.WriteLine("Get Gain cmd:");
                    // len is reset to 0 so that only the 9-byte command frame, with no payload, is
                    // sent from the larger cmdBuf.
                    len = 0;
                    specialCmd.tls_test_specialcmd(0x36, null, 0, ref cmdBuf);
                    this._workingObject.RXClear();
                    this._workingObject.Send(cmdBuf, 0, len + 9);
                    int offset = 0;
                    // Keeps reading until at least 170 bytes have arrived, the length of the "G:"
                    // prefix plus 84 hex pairs.
                    while (offset < 170)
                    {
                        offset += this._workingObject.Read(buffer, offset, buffer.GetLength(0) - offset);
                    }
                    string prefix = System.Text.Encoding.ASCII.GetString(buffer, 0, 2);
                    if (prefix == "G:")
                    {
                        // Compares 84 bytes, each sent as two ASCII hex characters after
                        // the "G:" prefix, which are the 170 bytes waited for above; a Gain list
                        // shorter than 84 entries throws IndexOutOfRangeException here.
                        len = 84;
                        byte tmp = 0x00;
                        for (int i = 0; i < len; i++)
                        {
                            tmp = (byte)Convert.ToInt32(System.Text.Encoding.ASCII.GetString(buffer, 2 + i * 2, 2), 16);
                            if (tmp != gain[i])
                            {
                                throw new ErrException("Read gain failed!", ErrType.ErrGainWrite);
                            }
                        }
                    }
                    else
                    {
                        throw new ErrException("Read gain cmd failed!", ErrType.ErrGainWrite);
                    }
                }
            }
            catch (ErrException ee)
            {
                this.log.Error(ee.Message, ee);
                return (int)ee.Error;
            }
            finally
            {
                this._workingObject.Close();
            }
            return 0;
        }

        /// <summary>
        /// Does nothing and always reports 0.
        /// </summary>
        public override int CancelTest()
        {
            return 0;
        }
    }
}
