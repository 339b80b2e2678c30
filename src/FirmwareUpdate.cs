/*
 * Builds a key-value data block from a product-device text file and burns it to the device through
 * the Xmodem base class. DoTest calls GetProductDev for a key row and a value row joined by CRLF.
 * It then packs each key/value pair with kvblock_set into a buffer starting at offset 64, and pads
 * the data by 1024 bytes. ImageHelper.PrepareImgHeader then writes the image header into the
 * buffer's first 64 bytes. Finally burnStream sends the header and data, which go to the address
 * parsed from ProductDeviceLocation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using log4net;

namespace FirmUpdate
{
    [XmlType("AliDeviceInfoTestCase")]
    public class AliDeviceInfoTestCase : XmodemTestCase
    {
        /// <summary>
        /// Counts the five bytes written between key and value: a zero, two length bytes, the
        /// version byte and '='.
        /// </summary>
        private const int RW_FLAG_SIZE = 5;
        private uint _productDeviceLocation;
        private ILog log = LogManager.GetLogger("AliDeviceInfoTestCase");
        [XmlElement("ProductDeviceFile")]
        public string ProductDeviceFile { get; set; }

        /// <summary>
        /// Round-trips as bare hex without leading zeros, e.g. "0001F000" is stored as 0x1F000 and
        /// read back as "1F000".
        /// </summary>
        [XmlElement("ProductDeviceLocation")]
        public string ProductDeviceLocation 
        { 
            get { return _productDeviceLocation.ToString("X"); }
            set { _productDeviceLocation = uint.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        public override Int32 DoTest()
        {
            isEnable = true;

            string strProductDev = GetProductDev();
            if (!string.IsNullOrEmpty(strProductDev) && strProductDev.Contains("\r\n"))
            {
                // Line 1 of the text holds comma-separated keys and line 2 the matching values in
                // the same order; an empty value keeps its place, so each value stays on its key.
                string[] temp = strProductDev.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                string[] KeyString = temp[0].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                string[] ValString = temp[1].Split(new string[] { "," }, StringSplitOptions.None);

                // Records start at offset 64 because the first 64 bytes are filled by the header
                // call below.
                byte[] block = new byte[8192];
                int count = 64;
                // Each record gets its own version number, counting up from 1 in key order.
                int ver = 1;
                for (int index = 0; index < KeyString.Length; index++)
                {
                    int num = kvblock_set(KeyString[index], ValString[index], block, count, ver++);
                    if (num <= 0)
                    {
                        break;
                    }
                    count += num;
                }

                // The 1024 extra bytes are zeros from the array's initialization. With one record
                // "sn"="123" (16 bytes), count goes 64, 80, then 1104, and the header gets length
                // 1040.
                count += 1024;

                ImageHelper.PrepareImgHeader(block, 0, block, 64, (uint)(count - 64), 0x20080000, _productDeviceLocation);

                using (Stream st = new MemoryStream(block, 0, count))
                {
                    // Any burn result other than ErrNo is reported as -2.
                    if (burnStream(st, 0, (int)st.Length) != ErrType.ErrNo)
                    {
                        return -2;
                    }
                }
                System.Threading.Thread.Sleep(200);
                return 0;
            }
            else
            {
                return (int)ErrType.ErrProductDevice;
            }
        }

        /// <summary>
        /// Reads the file's first line directly as the key row, then takes the next line from the
        /// shared LocalDataHelper. If the helper hands back the key row itself, it takes one more
        /// line. Read errors are logged and end in the same message box and null result as an
        /// exhausted file.
        /// </summary>
        private string GetProductDev()
        {
            //read the reference data to check row
            string firstLine = "";
            //read the line to write
            string line = "";
            try
            {
                System.IO.StreamReader rMac = new System.IO.StreamReader(ProductDeviceFile);
                firstLine = rMac.ReadLine();
                rMac.Close();

                LocalDataHelper helper = LocalDataHelper.GetInstance(ProductDeviceFile);
                line = helper.GetLine();
                //if we read the reference, we read the next line
                if (line == firstLine)
                {
                    line = helper.GetLine();
                }

            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            if (string.IsNullOrEmpty(line))
            {
                ShowMessageBox("Has no more ProductDevice!");
                return null;
            }

            return firstLine + "\r\n" + line;
        }

        public override Int32 CancelTest()
        {
            isEnable = false;
            return 0;
        }

        #region Key-value block

        /// <summary>
        /// Rounds up to a multiple of 4, e.g. 11 becomes 12 and 12 stays 12.
        /// </summary>
        private int align4(int x)
        {
            if ((x % 4) == 0)
            {
                return x;
            }
            else
            {
                return 4 - x % 4 + x;
            }
        }

        /// <summary>
        /// Writes one record and returns its size c+4. For key "sn" and value "123" at offset 64,
        /// the record holds the key at 64–65, then the zero, l, m (8, from key length 2 shifted
        /// left by 2), version and '=' at 66–70. The value sits at 71–73 and m again at 74. The int
        /// 1 goes at align4(75)=76, so 16 bytes are used.
        /// </summary>
        private int kvblock_set(string key, string val, byte[] buffer, int offset, int version)
        {
            int k = key.Length;//key's length
            int v = val.Length;//val's length
            int c = align4(k + v + RW_FLAG_SIZE + 1);//total length algin 4
            int r = c + 4;//sizeof(int)
            if (r > 0)
            {
                byte l = (byte)(v & 0xFF);
                byte m = (byte)(((v >> 8) & 0xFF) | (k << 2));
                System.Text.Encoding.Default.GetBytes(key).CopyTo(buffer, offset);
                offset += k;
                buffer[offset++] = (byte)0;
                buffer[offset++] = l;
                buffer[offset++] = m;
                buffer[offset++] = (byte)(version & 0xFF);
                buffer[offset++] = (byte)'=';
                System.Text.Encoding.Default.GetBytes(val).CopyTo(buffer, offset);
                offset += v;
                buffer[offset++] = m;
                BitConverter.GetBytes(1).CopyTo(buffer, align4(offset));
                offset += 4;
                return r;
            }
            return -1;
        }
        #endregion
    }


}
