/*
 * Writes an 84-byte gain table to the device with a special command and checks it by reading it
 * back. DoTest parses the comma-separated Gain text into the gain array, sends it with
 * SPCMD_WR_GAIN, checks a single reply byte, then sends SPCMD_RD_GAIN and compares each returned
 * value with what was written. Bad input, a wrong reply or any mismatch becomes an ErrException
 * whose code is returned, and once the port is open it is closed on every path.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using FirmUpdate.Common;

namespace FirmUpdate.TestCases
{
    /// <summary>
    /// 写频率头参数的流程
    /// </summary>
    [XmlType("WriteGainTestCase")]
    public class WriteGainTestCase : TestCase
    {
        #region xml字段.

        /// <summary>
        /// 频率头参数.
        /// </summary>
        [XmlElement("Gain")]
        public string Gain { get; set; }

        #endregion

        private byte[] gain;

        private log4net.ILog log = log4net.LogManager.GetLogger("WriteGainTestCase");

        public override int DoTest()
        {
            if (!_workingObject.Open(true))
            {
                return (int)ErrType.ErrOpenUart;
            }

            try
            {
                if (!string.IsNullOrEmpty(Gain))
                {
                    var recvBuf = new byte[1030];
                    // Entries are hex bytes with or without a 0x prefix and surrounding spaces,
                    // e.g. "0x1F, 20" gives 31 and 32; empty entries from doubled commas are
                    // dropped before the count check, so exactly 84 non-empty values are required.
                    var gainStrs = Gain.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    var len = gainStrs.Count();

                    if (len != 0x54)
                    {
                        throw new ErrException(_workingObject.PortName + ": Gain's count must be 84", ErrType.ErrParamInvalid);
                    }

                    gain = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        try
                        {
                            gain[i] = (byte)Convert.ToInt32(gainStrs[i].Trim().Replace("0x", ""), 16);
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                            throw new ErrException(_workingObject.PortName + ": Convert gain value to hex error", ErrType.ErrParamInvalid);
                        }
                    }

                    var sc = new SpecialCmd();

                    len = gain.Count();

                    // The command buffer is the payload length plus 9 bytes and that same count is
                    // sent, so for 84 gain bytes 93 bytes go out.
                    var cmdSet = new byte[len + 9];

                    sc.tls_test_specialcmd((byte)SpCmd.SPCMD_WR_GAIN, gain, len, ref cmdSet);

                    _workingObject.RXClear();
                    _workingObject.Send(cmdSet, 0, len + 9);

                    // Exactly one reply byte is read, and it must equal 0x43 for the write to
                    // count as accepted.
                    len = _workingObject.ReadByte();

                    if (len != 0x43)
                    {
                        throw new ErrException(_workingObject.PortName + ": Write gain failed!", ErrType.ErrGainWrite);
                    }

                    Console.WriteLine("Get Gain cmd:");

                    {
                        len = 0;

                        // cmdSet is reused for the read command with no payload; because len was
                        // reset to 0, only its first 9 bytes are sent.
                        sc.tls_test_specialcmd((byte)SpCmd.SPCMD_RD_GAIN, null, 0, ref cmdSet);

                        _workingObject.RXClear();
                        _workingObject.Send(cmdSet, 0, len + 9);

                        len = 0;
                        // The reply is "G:" followed by two hex characters per gain byte, so 2 +
                        // 84 × 2 = 170 bytes are needed; reads keep appending into recvBuf until
                        // at least that many have arrived.
                        while (len < 170)
                        {
                            len += _workingObject.Read(recvBuf, len, recvBuf.GetLength(0) - len);
                        }

                        var strValue = Encoding.ASCII.GetString(recvBuf, 0, 2);

                        if (strValue == "G:")
                        {
                            len = 84;
                            byte tmp = 0;
                            for (int i = 0; i < len; i++)
                            {
                                // Byte i is parsed from the two characters at offset 2 + 2i, e.g.
                                // i = 0 uses positions 2–3 and i = 83 uses 168–169, and must equal
                                // the value written.
                                tmp = Convert.ToByte(Convert.ToInt32(Encoding.ASCII.GetString(recvBuf, 0x02 + i * 2, 2), 16));

                                if (tmp != gain[i])
                                {
                                    throw new ErrException(_workingObject.PortName + ": Read gain failed!", ErrType.ErrGainWrite);
                                }
                            }
                        }
                        else
                        {
                            throw new ErrException(_workingObject.PortName + ": Read gain cmd failed!", ErrType.ErrGainWrite);
                        }
                    }
                }
                else
                {
                    throw new ErrException(_workingObject.PortName + ": Gain is Empty!", ErrType.ErrParamInvalid);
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

    }
}
