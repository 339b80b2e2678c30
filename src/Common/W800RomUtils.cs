/*
 * Builds ROM-mode frames with SpecialCmd.tls_test_specialcmd, each 9 bytes plus its payload,
 * exchanges them over WorkingObject and turns bad replies into ErrException. The OTP write
 * commands wait for a 'C' prompt before sending and expect another 'C' after. The reads parse an
 * ASCII reply of 'OTP:' or 'FID:' followed by hex text up to a line feed. Each OTP writer calls
 * readOtpBaseAddr, which reads the flash ID to choose the base and erase sizes, then
 * setOtpWrParam, then writeOtpParam. ChangeBaud switches the local baud rate only after the module
 * answers with ACK.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using FirmUpdate.TestCases;
using FirmUpdate.UI;

namespace FirmUpdate.Common
{
    /// <summary>
    /// Sends ROM-mode special commands to a module over the serial port in WorkingObject, which
    /// must be set and open before any call.
    /// </summary>
    public class W800RomUtils
    {
        private SerialPortInterface _workingObject;
        public SerialPortInterface WorkingObject
        {
            get { return _workingObject; }
            set { _workingObject = value; }
        }
        /**
         * <summary>read otp parameters</summary>
         * <returns> value of otp parameters</returns>
         * <example>
         *  param code like OTP_CMD_HASH or OTP_CMD_SIGN_EN
         * </example>
         */
        public Byte[] readOtpParam(Byte code)
        {
            // The payload is just the parameter code byte, so the frame is 10 bytes.
            int writeLen = 1;
            int recvLen = 0;
            Byte[] recvBuf = new Byte[1024];
            Byte[] payload = new byte[writeLen];
            payload[0] = code;
            SpecialCmd cmd = new SpecialCmd();
            Byte[] buf = new Byte[9 + writeLen];
            cmd.tls_test_specialcmd((byte)SpCmd.SPCMD_RD_OTP_PARAM, payload, writeLen, ref buf);
            // Unlike the write methods, this sends without first waiting for a 'C' prompt.
            _workingObject.RXClear();
            _workingObject.Send(buf, 0, 9 + writeLen);

            int totalLen = 0;
            int cccTimes = 2;
            // Bytes are read one at a time into recvBuf[totalLen]. While nothing is stored yet, a
            // 'C' lands at index 0 and is skipped, and a second such 'C' throws. Example: C, O, T,
            // P, :, 0, A, LF skips the C, stores 'OTP:0A' with totalLen 6 and stops on the LF.
            while ((recvLen = _workingObject.Read(recvBuf, totalLen, 1)) > 0)
            {
                if (recvBuf[0] == 'C')
                {
                    cccTimes--;
                    if (cccTimes == 0)
                        throw new ErrException(_workingObject.PortName+": Read OTP parameters failed! Read CCC", ErrType.ErrReadOTP);
                    continue;
                }
                else if (recvBuf[totalLen] == 0xA) // LF
                    break;
                totalLen += recvLen;
                // Once four bytes are stored, the prefix is checked again on every further byte,
                // and any other prefix throws.
                if (totalLen > 3)
                {
                    if (recvBuf[0] != 'O' || recvBuf[1] != 'T' || recvBuf[2] != 'P' || recvBuf[3] != ':')
                        throw new ErrException(_workingObject.PortName+": Read OTP parameters failed!", ErrType.ErrReadOTP);
                }
            }
            // A reply that ends before the four-byte prefix is complete throws; otherwise the text
            // after the prefix is passed on as hex.
            if (totalLen < 4)
                throw new ErrException(_workingObject.PortName+": Read OTP parameters failed!", ErrType.ErrReadOTP);
            return Struct_Transform.HexStringToBytes(Encoding.ASCII.GetString(recvBuf, 4, totalLen - 4));
        }
        /**
         * <summary>write otp parameters</summary>
         * <example>
         *  param code like OTP_CMD_HASH or OTP_CMD_SIGN_EN
         * </example>
         */
        public void writeOtpParam(Byte code, Byte[] data, int offset, int len)
        {
            // The payload is the OTP code byte followed by len bytes of data taken from offset.
            // For example, writeDebugLevel sends 1 + 4 = 5 payload bytes in a 14-byte frame.
            int writeLen = 1 + len;
            int rc = 0;
            Byte[] payload = new Byte[writeLen];
            payload[0] = code;
            Array.Copy(data, offset, payload, 1, len);

            SpecialCmd cmd = new SpecialCmd();
            Byte[] buf = new Byte[9 + writeLen];
            cmd.tls_test_specialcmd((byte)SpCmd.SPCMD_WR_OTP_PARAM, payload, writeLen, ref buf);

            _workingObject.RXClear();
            // A 'C' must arrive before the frame is sent and another 'C' after it; any other byte
            // throws ErrWriteOTP.
            rc = _workingObject.ReadByte();
            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Write OTP parameter failed!", ErrType.ErrWriteOTP);
            }
            _workingObject.Send(buf, 0, 9 + writeLen);

            rc = _workingObject.ReadByte();
            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Write OTP parameter failed!", ErrType.ErrWriteOTP);
            }
        }
        /**
         * <summary>set flash parameters</summary>
         * <example>
         * .eraseAddr = 
         * .eraseSize
         * .pageSize
         * </example>
         */
        public void setOtpWrParam(FLASH_OTP_WR_PARAM otpParam, UInt16 programAddr)
        {
            // The payload is the 8-byte packed FLASH_OTP_WR_PARAM followed by the 2-byte
            // programAddr, giving a 19-byte frame.
            int len = 8 + 2;
            Byte[] payload = new Byte[len];

            Byte[] tmpBuf = Struct_Transform.StructToBytes(otpParam);
            Array.Copy(tmpBuf, 0, payload, 0, 8);
            // BitConverter follows the host byte order, so on a little-endian host 0x1000 becomes
            // the bytes 00 10.
            tmpBuf = BitConverter.GetBytes(programAddr);
            Array.Copy(tmpBuf, 0, payload, 8, 2);

            SpecialCmd cmd = new SpecialCmd();
            Byte[] buf = new Byte[9 + len];
            cmd.tls_test_specialcmd((byte)SpCmd.SPCMD_SET_OPT_WR_PARAM, payload, len, ref buf);

            _workingObject.RXClear();
            int rc = _workingObject.ReadByte();
            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Set OTP Write parameter failed!", ErrType.ErrWriteOTP);
            }
            _workingObject.Send(buf, 0, 9 + len);

            rc = _workingObject.ReadByte();
            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Set OTP Write parameter failed!", ErrType.ErrWriteOTP);
            }
        }
        /**
         * <summary>Write Debug Level to otp and RAM. </summary>
         * <example>
         * level = DebugLevel.WM_DEBUG_LEVEL_TDE /DebugLevel.WM_DEBUG_LEVEL_NTDE/DebugLevel.WM_DEBUG_LEVEL_CLOSE
         * </example>
         */
        public void writeDebugLevel(int level)
        {
            if (level > (int)DebugLevel.WM_DEBUG_LEVEL_CLOSE || level < (int)DebugLevel.WM_DEBUG_LEVEL_TDE)
                throw new ErrException(_workingObject.PortName+": Debug Level invalid!", ErrType.ErrWriteDebugLevel);
            FLASH_OTP_WR_PARAM otpParam = new FLASH_OTP_WR_PARAM();

            // readOtpBaseAddr fills otpParam through ref and returns 0x1000 or 0, both of which
            // fit the UInt16 cast. The write parameters are sent before the level value.
            UInt32 otpAddr = readOtpBaseAddr(ref otpParam);
            setOtpWrParam(otpParam, (UInt16)otpAddr);
            // The level goes out as a 4-byte int under OTP_CMD_SE_LVL.
            Byte[] tmpBuff = BitConverter.GetBytes(level);
            writeOtpParam((byte)OTPCmd.OTP_CMD_SE_LVL, tmpBuff, 0, 4);
        }
        /**
         * <summary>Write Sign enable to otp. </summary>
         * <example> enable = 0 or 1 </example>
         */
        public void writeSignEnable(int enable)
        {
            // Only 0 and 1 are accepted, and the value goes out as 4 bytes under OTP_CMD_HEADER.
            if (enable > 1 || enable < 0)
                throw new ErrException(_workingObject.PortName+": Sign En invalid!", ErrType.ErrWriteSignature);
            FLASH_OTP_WR_PARAM otpParam = new FLASH_OTP_WR_PARAM();

            UInt32 otpAddr = readOtpBaseAddr(ref otpParam);
            setOtpWrParam(otpParam, (UInt16)otpAddr);
            Byte[] tmpBuff = BitConverter.GetBytes(enable);
            writeOtpParam((byte)OTPCmd.OTP_CMD_HEADER, tmpBuff, 0, 4);//sign enable
        }
        /**
         * <summary>Write Public Key to otp. </summary>
         * <example></example>
         */
        public void writeSignPubKey(string pubkeyFile)
        {
            Byte[] keyData = null;
            FLASH_OTP_WR_PARAM otpParam = new FLASH_OTP_WR_PARAM();
            UInt32 otpAddr = readOtpBaseAddr(ref otpParam);
            // The write parameters are sent before the key file is read, so a missing or malformed
            // file fails only after the module has received them.
            setOtpWrParam(otpParam, (UInt16)otpAddr);
            using (StreamReader sr = new StreamReader(pubkeyFile, System.Text.Encoding.Default))
            {
                String tmpStr = sr.ReadToEnd();
                // Removing the PEM markers and line breaks leaves Base64 text.
                // Convert.FromBase64String throws FormatException if that text is not valid
                // Base64.
                tmpStr = tmpStr.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\n", "").Replace("\r", "");
                keyData = Convert.FromBase64String(tmpStr);
            }

            OTP_Param_Addr_t otpPubKeyAddr;
            // With base 0x1000 this gives 0x1000 + 0x3C + 24 = 0x1054; the 24 matches the key's
            // offset inside writeData below.
            otpPubKeyAddr.addr0 = otpAddr + 0x3CU + 24U;
            otpPubKeyAddr.len0 = (short)keyData.Length;
            otpPubKeyAddr.addr1 = 0;
            otpPubKeyAddr.len1 = 0;
            Byte[] otpAddrData = Struct_Transform.StructToBytes(otpPubKeyAddr);

            // The packed OTP_Param_Addr_t is 12 bytes, so the whole record is sent.
            writeOtpParam((byte)OTPCmd.OTP_CMD_SIGN_PUBKEY_ADDR, otpAddrData, 0, 12);

            // writeData holds 12 zero bytes, then the 12-byte address record at offset 12, then
            // the key from offset 24. A 100-byte key gives a 124-byte block.
            Byte[] writeData = new Byte[24 + keyData.Length];
            otpAddrData.CopyTo(writeData, 12);
            keyData.CopyTo(writeData, 24);

            writeOtpParam((byte)OTPCmd.OTP_CMD_PARAM_RESERVED, writeData, 0, writeData.Length);
        }
        /**
         * <summary>Reset system</summary>
         * <example></example>
         */
        public void resetSystem()
        {
            // The reset frame has no payload and is sent without waiting for any reply.
            SpecialCmd cmd = new SpecialCmd();
            Byte[] buf = new Byte[9];
            //reset
            cmd.tls_test_specialcmd((byte)SpCmd.SPCMD_RESET, null, 0, ref buf);
            _workingObject.RXClear();
            _workingObject.Send(buf, 0, 9);
        }
        /**
         * <summary> read flash id density</summary>
         * <returns> flash idDensity</returns>
         */
        public UInt16 readFlashIdDensity()
        {
            int recvLen = 0;
            Byte[] recvBuf = new Byte[1024];
            SpecialCmd cmd = new SpecialCmd();
            Byte[] buf = new Byte[9];
            cmd.tls_test_specialcmd((byte)SpCmd.SPCMD_RD_FLSID, null, 0, ref buf);

            _workingObject.RXClear();
            // This waits for a 'C' before sending. The reply loop then follows the same rules as
            // in readOtpParam but expects 'FID:'.
            int rc = _workingObject.ReadByte();

            if (rc != 'C')
            {
                throw new ErrException(_workingObject.PortName+": Read FlashId Desity failed!", ErrType.ErrReadOTP);                
            }
            _workingObject.Send(buf, 0, 9);

            int totalLen = 0;
            int cccTimes = 2;
            while ((recvLen = _workingObject.Read(recvBuf, totalLen, 1)) > 0)
            {
                if (recvBuf[0] == 'C')
                {
                    cccTimes--;
                    if (cccTimes == 0)
                        throw new ErrException(_workingObject.PortName+": Read OTP parameters failed! Read CCC", ErrType.ErrReadOTP);
                    continue;
                }
                else if (recvBuf[totalLen] == 0xA) // LF
                    break;
                totalLen += recvLen;
                if (totalLen > 3)
                {
                    if (recvBuf[0] != 'F' || recvBuf[1] != 'I' || recvBuf[2] != 'D' || recvBuf[3] != ':')
                        throw new ErrException(_workingObject.PortName+": Read OTP parameters failed!", ErrType.ErrReadOTP);
                }
            }
            if (totalLen < 4)
                throw new ErrException(_workingObject.PortName+": Read FlashId Desity failed!", ErrType.ErrReadOTP);
            String resultStr = Encoding.ASCII.GetString(recvBuf, 4, totalLen - 4);
            // Commas are removed before hex decoding, and the resulting bytes are read back as a
            // ushort.
            byte[] tmpBytes = Struct_Transform.HexStringToBytes(resultStr.Replace(",", ""));
            return (ushort)Struct_Transform.BytesToStruct(tmpBytes, typeof(ushort));
        }
        /**
         * <summary>read otp base address </summary>
         * <returns> otp base address</returns>
         */
        public uint readOtpBaseAddr(ref FLASH_OTP_WR_PARAM otpParam)
        {
            // These defaults stay unless a manufacturer case changes them: base and erase address
            // 0x1000, 256-byte pages and a 1024-byte erase size.
            UInt32 otpBaseAddr = 0x1000;
            UInt16 idDensity = readFlashIdDensity();
            // The low byte of the ID is the manufacturer and the high byte the capacity code.
            int manufacturer = idDensity & 0xFF;
            int capacity = (idDensity >> 8) & 0xFF;

            otpParam.eraseAddr = 0x1000;
            otpParam.pageSize = 256;
            otpParam.eraseSize = 1024;
            // Example: ID 0x16C8 gives manufacturer 0xC8 (SPIFLASH_MID_GD) and capacity 0x16,
            // which keeps base 0x1000 and a 1024-byte erase size. Capacity 0x19 or more gives
            // 2048, and capacity below 0x16 moves the base and erase address to 0.
            switch (manufacturer)
            {
                case (int)FlashIdType.SPIFLASH_MID_GD:
                    if (capacity >= 0x19)
                    {
                        otpParam.eraseSize = 2048;
                    }
                    else if (capacity >= 0x16)
                    {
                        otpParam.eraseSize = 1024;
                    }
                    else
                    {
                        otpBaseAddr = 0x0;
                        otpParam.eraseAddr = 0x0;
                        otpParam.eraseSize = 1024;
                    }
                    break;
                case (int)FlashIdType.SPIFLASH_MID_PUYA:
                    if (capacity >= 0x16)
                    {
                        otpParam.eraseSize = 1024;
                    }
                    else
                    {
                        otpParam.eraseSize = 512;
                    }
                    break;
                case (int)FlashIdType.SPIFLASH_MID_BOYA:
                case (int)FlashIdType.SPIFLASH_MID_WINBOND:
                case (int)FlashIdType.SPIFLASH_MID_XMC:
                    otpParam.eraseSize = 256;
                    break;
                // This manufacturer always uses base 0; the erase size depends on whether capacity
                // is above 0x14.
                case (int)FlashIdType.SPIFLASH_MID_FUDANMICRO:
                    otpBaseAddr = 0x0;
                    otpParam.eraseAddr = 0x0;
                    if (capacity > 0x14)
                    {
                        otpParam.eraseSize = 1024;
                    }
                    else
                    {
                        otpParam.eraseSize = 256;
                    }
                    break;
                case (int)FlashIdType.SPIFLASH_MID_XTX:
                case (int)FlashIdType.SPIFLASH_MID_TSINGTENG:
                    otpBaseAddr = 0x0;
                    otpParam.eraseAddr = 0x0;
                    otpParam.eraseSize = 256;
                    break;
                // Keeps all the defaults set above.
                case (int)FlashIdType.SPIFLASH_MID_TSINGTENG_1MB:
                    break;
                // A manufacturer byte with no case stops every OTP writer here, before its
                // setOtpWrParam call.
                default:
                    throw new ErrException(_workingObject.PortName+": The Flash is not supported!", ErrType.ErrReadOTP);
            }
            return otpBaseAddr;
        }
        private log4net.ILog log = log4net.LogManager.GetLogger("W800RomUtils");

        /// <summary>
        /// Returns 0 after an ACK and -1 if Send fails. It returns -2 when no 'C' prompt comes,
        /// when the reply is neither ACK nor 'C', when the retries run out, or when a read times
        /// out.
        /// </summary>
        public int ChangeBaud(int baud)
        {
            bool ret;
            int retry = 1;
            SpecialCmd sp = new SpecialCmd();
            int len = 4;
            // The frame carries the new baud rate as a 4-byte int.
            byte[] tmp = new byte[len + 9];

            sp.tls_test_specialcmd((byte)SpCmd.SPCMD_CHBD,
                  BitConverter.GetBytes(baud), len, ref tmp);

            _workingObject.RXClear();
            try
            {
                int c = _workingObject.ReadByte();
                if (c == 'C')
                {
                    do
                    {
                        ret = _workingObject.Send(tmp, 0, len + 9);
                        if (!ret)
                            return -1;
                        c = _workingObject.ReadByte();
                        if (c != 0x06) // ACK
                        {
                            log.Error(String.Format("{0} Baud change no ACK error", _workingObject.PortName));

                        }
                        else
                            break;
                        // A 'C' instead of ACK resends the frame. Because retry starts at 1, there
                        // are at most two sends.
                        if (c != 'C')
                            break;
                        if (retry-- <= 0)
                            break;

                        log.Info(String.Format("{0} Retry to change baudrate", _workingObject.PortName));
                    } while (true);
                    if (c != 0x06)
                        return -2;
                    // The pause comes after the ACK and before the local rate is switched.
                    Thread.Sleep(100);
                }
                else
                    return -2; // no 'C' prompt: the command is not sent
            }
            catch (System.TimeoutException err)
            {
                log.Debug(err);
                return -2;
            }
            // This line is reached only after an ACK.
            _workingObject.BaudRate = baud;
            return 0;
        }
    }
}
