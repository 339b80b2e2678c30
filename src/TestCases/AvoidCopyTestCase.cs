/*
 * Encrypts a device's flash UID with a configured AES key and writes the result to a configured
 * flash address over a serial link. DoTest opens the port and validates the Key and Location hex
 * strings. It then reads the UID with one special command and writes the address and ciphertext
 * with a second. The port is closed in every case, and a failure is returned as the ErrException's
 * error code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using FirmUpdate.Common;
using System.Security.Cryptography;

namespace FirmUpdate.TestCases
{
    /// <summary>
    /// Test case that is filled in from XML, where Location and Key arrive as hex text elements.
    /// </summary>
    [XmlType("AvoidCopyTestCase")]
    public class AvoidCopyTestCase : TestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("AvoidCopyTestCase");

        /// <summary>
        /// Target flash address as hex text, with or without "0x"; DoTest accepts 0x08000000 up to
        /// but not including 0x09000000.
        /// </summary>
        [XmlElement("Location")]
        public string Location { get; set; }
        /// <summary>
        /// AES key as hex text; only the first 32 hex digits are used, and a shorter key is
        /// left-padded with zeros.
        /// </summary>
        [XmlElement("Key")]
        public string Key { get; set; }

        public AvoidCopyTestCase() : base()
        {


        }

        /// <summary>
        /// Returns 0 on success or the ErrException's error code; exceptions of other types pass to
        /// the caller, but the port is still closed.
        /// </summary>
        public override int DoTest()
        {
            #region Read the Flash UID

            byte[] buff = new byte[128];
            byte[] Rbuff = new byte[64];
            Int32 RecSize;
            byte[] FlashUID = new byte[18];
            #endregion
            try
            {

                FwupControl.ClearResultRectText();
                if (_workingObject.Open(true) == false)
                {
                    throw new ErrException(_workingObject.PortName + ": Open uart failed!", ErrType.ErrOpenUart);
                }

                // Every "0x" is removed, not only a leading one.
                String KeyFetch = Key.Trim().Replace("0x", "");
                if (String.IsNullOrEmpty(KeyFetch))
                {
                    throw new ErrException(_workingObject.PortName + ": Key parameter is Empty", ErrType.ErrParamInvalid);
                }
                // Counts whole bytes. For "0x1234", keyLen is 2, so the key is padded to 30 zeros
                // followed by "1234". A key of 40 digits is cut to its first 32.
                Int32 keyLen = KeyFetch.Length / 2;

                if (keyLen > 16)
                {
                    keyLen = 16;
                }
                else if (keyLen < 16)
                {
                    KeyFetch = KeyFetch.PadLeft(32, '0');
                }

                byte[] bKey = Struct_Transform.HexStringToBytes(KeyFetch.Substring(0, 32));

                #region check the address
                String LocationFetch = Location.Trim().Replace("0x", "");
                if (String.IsNullOrEmpty(LocationFetch))
                {
                    throw new ErrException(_workingObject.PortName + ": Location parameter is Empty", ErrType.ErrParamInvalid);
                }
                UInt32 LocationSendAddr = 0;
                try
                {
                    LocationSendAddr = Convert.ToUInt32(LocationFetch, 16);
                }
                catch (Exception ex)
                {
                    log.Error(_workingObject.PortName + ": " + ex.Message, ex);
                    throw new ErrException(_workingObject.PortName + ": Location parameter is invalid", ErrType.ErrParamInvalid);
                }

                // The range is a 16 MiB window: 0x08000000 + 0x1000000 = 0x09000000, exclusive.
                if (LocationSendAddr < 0x08000000 || LocationSendAddr >= 0x08000000 + 16 * 1024 * 1024)
                {
                    log.Error(_workingObject.PortName + ": Location is out of Range");
                    throw new ErrException(_workingObject.PortName + ": Location parameter is invalid", ErrType.ErrParamInvalid);
                }
                #endregion

                SpecialCmd cmdSp = new SpecialCmd();
                // Builds the request into Rbuff; only its first 9 bytes are sent.
                cmdSp.tls_test_specialcmd((byte)SpCmd.SPCMD_RD_FLS_UID, null, 0, ref Rbuff);

                _workingObject.RXClear();
                Boolean IsOk = _workingObject.Send(Rbuff, 0, 9);

                if (!IsOk)
                {
                    throw new ErrException(_workingObject.PortName + ": Read Flash UID failed!", ErrType.ErrFlsUidRead);
                }
                RecSize = 0;

                // A leading 'C' byte is dropped, because the next read overwrites position 0. Any
                // other first byte is kept as part of the reply.
                _workingObject.Read(buff, RecSize, 1);
                if (buff[0] != 'C')
                {
                    RecSize++;
                }

                // Reads until at least 41 bytes have arrived. That covers the "UID:" header plus
                // 36 hex characters, which encode the 18 UID bytes.
                do
                {
                    RecSize += _workingObject.Read(buff, RecSize, buff.GetLength(0) - RecSize);
                } while (RecSize < 41);

                String cmdReplyHeader = Encoding.ASCII.GetString(buff, 0, 4);
                if (cmdReplyHeader == "UID:")
                {
                    for (Int32 i = 0; i < 18; i++)
                    {
                        FlashUID[i] = (byte)Convert.ToInt32(Encoding.ASCII.GetString(buff, 4 + i * 2, 2), 16);
                    }
                }
                else
                {
                    throw new ErrException(_workingObject.PortName + ": Read Flash UID failed!", ErrType.ErrFlsUidRead);
                }
                byte[] plainBytes = null;

                // Fills a 32-byte block with random bytes, then overwrites bytes 0 to 8 and 16 to
                // 24 with the two halves of the UID. The other bytes stay random.
                byte[] plainBytesTemp = new byte[32];
                RandomNumberGenerator rd = RandomNumberGenerator.Create();
                rd.GetBytes(plainBytesTemp);

                Array.Copy(FlashUID, 0, plainBytesTemp, 0, 9);
                Array.Copy(FlashUID, 9, plainBytesTemp, 16, 9);
                // With PKCS7, 32 bytes of input give 48 bytes of ciphertext. The payload is then 4
                // + 48 = 52 bytes and the packet is 9 + 52 = 61 bytes, which fits in the 64-byte
                // Rbuff.
                plainBytes = AESEncrypt(plainBytesTemp, bKey);
                RecSize = plainBytes.Length;
                byte[] send = new byte[RecSize + 4];
                // The address goes in the first 4 bytes in the machine's byte order, with the
                // ciphertext after it.
                BitConverter.GetBytes(LocationSendAddr).CopyTo(send, 0);
                plainBytes.CopyTo(send, 4);

                cmdSp.tls_test_specialcmd((byte)SpCmd.SPCMD_WR_FLS, send, RecSize + 4, ref Rbuff);

                _workingObject.RXClear();
                IsOk = _workingObject.Send(Rbuff, 0, 9 + RecSize + 4);
                if (!IsOk)
                {
                    throw new ErrException(_workingObject.PortName + ": Write encrypted data failed!", ErrType.ErrKeyWrite);
                }
                // The device must reply with a single 'C' byte to confirm the write.
                RecSize = _workingObject.ReadByte();
                if (RecSize != 'C')
                {
                    throw new ErrException(_workingObject.PortName + ": Write encrypted data failed!", ErrType.ErrKeyWrite);
                }
            }
            catch (ErrException ex)
            {
                log.Error(ex.Message, ex);
                return (int)(ex.Error);
            }
            finally
            {
                _workingObject.Close();
            }




            return 0;
        }

        /// <summary>
        /// Has nothing to cancel and always reports success.
        /// </summary>
        public override int CancelTest()
        {
            return 0;
        }

        /// <summary>
        /// AES encrypt the data with the given key.
        /// </summary>
        /// <param name="plainBytes">plain data</param>
        /// <param name="bKey">AES Key</param>
        /// <returns>cipher bytes</returns>
        private byte[] AESEncrypt(byte[] plainBytes, byte[] bKey)
        {
            // Encrypts in one pass with AES-128 in ECB mode and PKCS7 padding, so output is always
            // a whole number of 16-byte blocks. The key must be 16 bytes to match the 128-bit key
            // size.
            MemoryStream mStream = new MemoryStream();
            RijndaelManaged aes = new RijndaelManaged();

            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            aes.KeySize = 128;
            aes.Key = bKey;

            CryptoStream cryptoStream = new CryptoStream(mStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
            try
            {
                cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                // Writes the final padded block; without this call the last block would be missing
                // from the stream.
                cryptoStream.FlushFinalBlock();
                return mStream.ToArray();
            }
            finally
            {
                cryptoStream.Close();
                mStream.Close();
                aes.Clear();
            }
        } 
    }
}
