/*
 * Talks to a W800-class device over a serial link through SpecialCmd frames, reading and writing
 * its OTP parameters. Every command follows the same sequence: build a frame of 9 bytes plus the
 * payload, clear the receive buffer, then send. Write commands expect a single acknowledgement
 * byte of 0x43. Read commands collect one text line, check a four-character prefix and decode the
 * hex after it. writeSignature writes a public key into OTP and reads each step back to check it.
 * readOtpBaseAddr uses the flash ID and density to choose the OTP base address it passes in.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using log4net;
namespace FirmUpdate
{
    public class W800RomUtils
    {
        #region property
        private SerialPortInterface _workingObject;
        /// <summary>
        /// Must be set before any command is sent; every method uses it without a null check.
        /// </summary>
        public SerialPortInterface WorkingObject
        {
            set
            {
                this._workingObject = value;
            }
            get
            {
                return this._workingObject;
            }
        }
        #endregion
        /// <summary>
        /// Sends command 0x3a with the one-byte code. It returns the decoded hex that follows the
        /// "OTP:" prefix of the reply.
        /// </summary>
        public byte[] readOtpParam(byte code)
        {
            int len = 1;
            int recvLen;
            int count;
            var recvBuf = new byte[1024];
            var payload = new byte[len];
            payload[0] = code;
            uTils.SpecialCmd specialCmd = new uTils.SpecialCmd();
            byte[] buf = new byte[9 + len];

            specialCmd.tls_test_specialcmd(0x3a, payload, len, ref buf);
            this._workingObject.RXClear();
            this._workingObject.Send(buf, 0, 9 + len);
            count = 0;
            // Reads one byte at a time until '\n' or until Read returns 0. The newline is not
            // counted, so "OTP:0A1B\n" leaves count at 8 and passes the 4 characters "0A1B" on.
            while ((recvLen = this._workingObject.Read(recvBuf, count, 1)) > 0)
            {
                if (recvBuf[count] == '\n')
                {
                    break;
                }
                count += recvLen;
                // The prefix is checked again after every byte from the fourth onward, so a wrong
                // prefix throws as soon as four bytes have arrived.
                if (count > 3)
                {
                    if (recvBuf[0] != 'O' || recvBuf[1] != 'T' || recvBuf[2] != 'P' || recvBuf[3] != ':')
                    {
                        throw new ErrException("Read OTP parameters failed!", ErrType.ErrReadOTP);
                    }
                }
            }
            return Struct_Transform.HexStringToBytes(System.Text.Encoding.ASCII.GetString(recvBuf, 4, count - 4));
        }

        /// <summary>
        /// The frame payload is the code byte followed by len bytes of data from offset, so len 12
        /// sends a 13-byte payload inside a 22-byte frame.
        /// </summary>
        public void writeOtpParam(byte code, byte[] data, int offset, int len)
        {
            len = len + 1;
            var payload = new byte[len];
            payload[0] = code;
            Array.Copy(data, offset, payload, 1, len - 1);
            len = payload.Count();
            uTils.SpecialCmd specialCmd = new uTils.SpecialCmd();
            var buf = new byte[len + 9];
            specialCmd.tls_test_specialcmd(0x39, payload, len, ref buf);
            this._workingObject.RXClear();
            this._workingObject.Send(buf, 0, 9 + len);
            // Any acknowledgement byte other than 0x43 is treated as a failed write.
            len = this._workingObject.ReadByte();
            if (len != 0x43)
            {
                throw new ErrException("Write OTP parameter failed!", ErrType.ErrWriteOTP);
            }
        }

        public void writeSignature(uint baseAddr, string pubkeyFile)
        {
            StreamReader reader = null;
            byte[] pubkey = null;
            try
            {
                // The PEM text is reduced to its base64 body by removing the header and footer
                // lines and all line breaks, then decoded to the raw key bytes.
                reader = new StreamReader(pubkeyFile, Encoding.Default);
                string strPubky = reader.ReadToEnd();
                strPubky = strPubky.Replace("-----BEGIN PUBLIC KEY-----", "").
                    Replace("-----END PUBLIC KEY-----", "").
                    Replace("\n", "").
                    Replace("\r", "");
                pubkey = Convert.FromBase64String(strPubky);

            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
            OTP_Param_Addr_t otpParam;
            // The key's address record points 60 bytes past the OTP base and holds the key length;
            // the second address and length are zero.
            otpParam.addr0 = baseAddr + 60;
            otpParam.len0 = (short)pubkey.Length;
            otpParam.addr1 = 0x00;
            otpParam.len1 = 0;
            byte[] pubkeyReq = Struct_Transform.StructToBytes(otpParam);
            // The address record goes under code 5 and the key under code 7. Each is read back and
            // must match byte for byte, length included, or ErrWriteSignature is thrown.
            writeOtpParam(5, pubkeyReq, 0, 12);
            var pubkeyReqRead = readOtpParam(5);
            if (!pubkeyReq.SequenceEqual(pubkeyReqRead))
            {
                throw new ErrException("Write signature failed!", ErrType.ErrWriteSignature);
            }
            writeOtpParam(7, pubkey, 0, pubkey.Length);
            var pubkeyRead = readOtpParam(7);
            if (!pubkey.SequenceEqual(pubkeyRead))
            {
                throw new ErrException("Write signature failed!", ErrType.ErrWriteSignature);
            }
        }

        /// <summary>
        /// Sends command 0x3f with no payload and does not wait for a reply.
        /// </summary>
        public void resetSystem()
        {
            uTils.SpecialCmd specialCmd = new uTils.SpecialCmd();
            var buf = new byte[9];
            specialCmd.tls_test_specialcmd(0x3f, null, 0, ref buf);
            this._workingObject.RXClear();
            this._workingObject.Send(buf, 0, 9);
        }
        /// <summary>
        /// Sends command 0x3c and expects a line that starts with "FID:". Commas are removed from
        /// the hex text, and the decoded bytes are read as a ushort.
        /// </summary>
        public ushort readFlashIdDensity()
        {
            int recvLen;
            int count;
            var recvBuf = new byte[1024];

            uTils.SpecialCmd specialCmd = new uTils.SpecialCmd();
            byte[] buf = new byte[9];

            specialCmd.tls_test_specialcmd(0x3c, null, 0, ref buf);
            this._workingObject.RXClear();
            this._workingObject.Send(buf, 0, 9);
            count = 0;
            while ((recvLen = this._workingObject.Read(recvBuf, count, 1)) > 0)
            {
                if (recvBuf[count] == '\n')
                {
                    break;
                }
                count += recvLen;
                if (count > 3)
                {
                    if (recvBuf[0] != 'F' || recvBuf[1] != 'I' || recvBuf[2] != 'D' || recvBuf[3] != ':')
                    {
                        throw new ErrException("Read OTP parameters failed!", ErrType.ErrReadOTP);
                    }
                }
            }
            string b = System.Text.Encoding.ASCII.GetString(recvBuf, 4, count - 4);
            var bytes = Struct_Transform.HexStringToBytes(b.Replace(",", ""));
            return (ushort)Struct_Transform.BytesToStruct(bytes, typeof(ushort));
        }

        public uint readOtpBaseAddr()
        {
            // Default base; only an ID of 0xC8 with a density below 0x16 gives base 0.
            uint baseAddr = 0x01000;
            ushort flashIdDensity = readFlashIdDensity();
            // The low byte is the flash ID and the high byte the density. For example, 0x15C8
            // gives ID 0xC8 and density 0x15, which selects base 0.
            int flashid = flashIdDensity & 0xFF;
            int density = (flashIdDensity >> 8) & 0xFF;
            switch (flashid)
            {
                case 0x85:
                    {
                        baseAddr = 0x1000;
                        break;
                    }
                case 0xC8:
                    {
                        // 0xC8 parts at or above this density keep base 0x1000.
                        if (density >= 0x16)
                        {
                            baseAddr = 0x1000;
                        }
                        else
                        {
                            baseAddr = 0x00;
                        }
                        break;
                    }
                default:
                    {
                        baseAddr = 0x1000;
                        break;
                    }

            }
            return baseAddr;
        }
    }
}
