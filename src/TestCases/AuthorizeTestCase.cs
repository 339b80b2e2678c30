/*
 * Writes a key made from the device's flash UID into a 216-byte area at a fixed address, but only
 * when that area is blank. The order is: read the area, check that it is blank, query the 18-byte
 * UID, build the key, write it, read it back and compare. Each failing step returns its AtHelper
 * code or a specific ErrType. ErrKeyWriteOK is reported through FwupControl only after the
 * read-back matches, and the port is closed in the finally on every path after Open.
 */
using System;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Windows.Forms;
using log4net;
using FirmUpdate.Common;
using FirmUpdate.UI;

namespace FirmUpdate.TestCases
{
    [XmlType("AuthorizeTestCase")]
    public class AuthorizeTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("AuthorizeTestCase");

        public override int DoTest()
        {
            int ret;
            byte[] unique_id = null;
            if (!_workingObject.Open())
            {
                return (int)ErrType.ErrOpenUart;
            }
            try
            {
                ResultRectInfo resultInfo = new ResultRectInfo();

                byte[] authKey = new byte[216];
                // The same address and length are used for the first read, the write and the
                // read-back.
                ret = AtHelper.ReadAuthKey(0x08000400u, 216, authKey);
                if (ret != (int)ErrType.ErrNo)
                {
                    return ret;
                }
                if (!this.IsEmptyAuthKey(authKey))
                {
                    // Any byte other than 0xFF or 0x00 means a key is already present, so the area
                    // is never overwritten.
                    return (int)ErrType.ErrKeyAlreadyWrite;
                }

                unique_id = new byte[18];
                ret = AtHelper.QueryFlashUid(unique_id);
                if (ret != (int)ErrType.ErrNo)
                {
                    return ret;
                }
                byte[] key = this.CalculateKey(unique_id);
                ret = AtHelper.WriteAuthKey(0x08000400u, key);
                if (ret != (int)ErrType.ErrNo)
                {
                    return ret;
                }

                // Reuses authKey, so the compare below sees only what the device now holds.
                ret = AtHelper.ReadAuthKey(0x08000400u, 216, authKey);
                if (ret != (int)ErrType.ErrNo)
                {
                    return ret;
                }
                if (!this.CompareBytes(authKey, key))
                {
                    return (int)ErrType.ErrKeyUnmatch;
                }

                resultInfo.Error = ErrType.ErrKeyWriteOK;
                FwupControl.UpdateResultRectInfoCallback(resultInfo);
            }
            catch (ErrException ex)
            {
                log.Error(ex.Message, ex);
                return (int)ex.Error;
            }
            finally
            {
                _workingObject.Close();
            }
            // Reached only after every step succeeded, so ret holds the last AtHelper result.
            return ret;
        }

        public override int CancelTest()
        {
            return 0;
        }

        /// <summary>
        /// Blank means every byte is 0xFF or 0x00; a mix of the two also counts as blank.
        /// </summary>
        private bool IsEmptyAuthKey(byte[] authKey)
        {
            for (int i = 0; i < authKey.Length; ++i)
            {
                if (authKey[i] != 0xff && authKey[i] != 0x00)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills 216 bytes by repeating the UID from the start. An 18-byte UID fits exactly 12
        /// times, at offsets 0, 18, through 198. A 20-byte UID would give 10 full copies and a
        /// final 16-byte copy.
        /// </summary>
        private byte[] CalculateKey(byte[] unique_id)
        {
            byte[] authKey = new byte[216];
            int rest = authKey.Length;
            int uidLen = unique_id.Length;
            while (rest > 0)
            {
                int copyLen = rest > uidLen ? uidLen : rest;
                Array.Copy(unique_id, 0, authKey, authKey.Length - rest, copyLen);
                rest -= copyLen;
            }

            return authKey;
        }

        /// <summary>
        /// Returns false when either array is null or the lengths differ, otherwise compares byte
        /// by byte.
        /// </summary>
        private bool CompareBytes(byte[] bs1, byte[] bs2)
        {
            if ((bs1 == null) || (bs2 == null))
            {
                return false;
            }
            if (bs1.Length != bs2.Length)
            {
                return false;
            }
            for (int i = 0; i < bs1.Length; ++i)
            {
                if (bs1[i] != bs2[i])
                    return false;
            }
            return true;
        }
    }
}
