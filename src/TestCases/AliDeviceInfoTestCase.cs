/*
 * Builds a key-value image from a product device file and burns it with the inherited burnStream.
 * The file's first line lists the key names, and a line taken through LocalDataHelper supplies
 * their values. DoTest packs each pair after a 64-byte header with kvblock_set, adds 1024 bytes
 * and has ImageHelper.PrepareImgHeader fill the header for ProductDeviceLocation. It returns 0 on
 * success, and ErrProductDevWrite when no record is left or the burn fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FirmUpdate.UI;
using FirmUpdate.Common;
namespace FirmUpdate.TestCases
{
    using System.Xml.Serialization;
    using log4net;

    [XmlType("AliDeviceInfoTestCase")]
    public class AliDeviceInfoTestCase : XmodemTestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("AliDeviceInfoTestCase");
        private const int RW_FLAG_SIZE = 5;
        private UInt32 _productDeviceLocation;
        [XmlElement("ProductDeviceFile")]
        public String ProductDeviceFile
        {
            set;
            get;
        }
        [XmlElement("ProductDeviceLocation")]
        public String ProductDeviceLocation
        {
            get { return _productDeviceLocation.ToString("X"); }
            // The location is stored as a uint and exchanged in XML as hex text, so '8010000'
            // parses to 0x08010000; text that is not hex makes UInt32.Parse throw.
            set { _productDeviceLocation = UInt32.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        public override int DoTest()
        {
            isEnable = true;
            String productDev = GetProductDev();

            // GetProductDev returns null when no record is left, and that case falls through to
            // the final ErrProductDevWrite return.
            if (!String.IsNullOrEmpty(productDev) && productDev.Contains("\r\n"))
            {
                //get key value
                String[] keyval = productDev.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                //get key item
                String[] keyitem = keyval[0].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                //get value item; an empty value keeps its place, so each value stays on its key
                String[] valitem = keyval[1].Split(new string[] { "," }, StringSplitOptions.None);

                byte[] buffer = new byte[8192];
                // The first 64 bytes are reserved for the header that PrepareImgHeader writes at
                // offset 0.
                int offset = 64;
                int version = 1;

                for (int i = 0; i < keyitem.Length; i++)
                {
                    // Values are matched to keys by index, and each block gets the next version
                    // number, starting at 1.
                    int cnt = kvblock_set(keyitem[i], valitem[i], buffer, offset, version++);
                    if (cnt > 0)
                    {
                        offset += cnt;
                    }
                    else
                    {
                        break;
                    }
                }

                offset += 1024; /* 1K space for the check sum */

                // The location must lie in [0x08000000, 0x09000000); it is checked only after the
                // blocks are built.
                if (_productDeviceLocation < 0x08000000 || _productDeviceLocation >= 0x09000000)
                {
                    throw new ErrException(_workingObject.PortName+": ProductDeviceLocation parameter is invalid", ErrType.ErrParamInvalid);
                }
                // The header covers the offset - 64 bytes starting at 64, which is every block
                // plus the 1024 added bytes.
                ImageHelper.PrepareImgHeader(buffer, 0, buffer, 64,
                        (UInt32)(offset - 64) , 0x20008000, _productDeviceLocation);

                MemoryStream file = new MemoryStream(buffer, 0, offset);
                try
                {
                    if (burnStream(file, 0, (int)file.Length) != 0)
                        return (int)ErrType.ErrProductDevWrite;
                }
                finally
                {
                    file.Close();
                }
                Thread.Sleep(200);
                return 0;
            }
            return (int)ErrType.ErrProductDevWrite;
        }
        private String GetProductDev()
        {
            String productDev = "";
            String productId = "";
            if (String.IsNullOrEmpty(ProductDeviceFile) || !File.Exists(ProductDeviceFile))
            {
                log.Error(_workingObject.PortName + ": ProductDeviceFile is not exists");
                throw new ErrException(_workingObject.PortName+": ProductDeviceFile is not exists",ErrType.ErrParamInvalid);
            }

            StreamReader sr = new StreamReader(ProductDeviceFile);
            productDev = sr.ReadLine();
            sr.Close();

            LocalDataHelper helper = LocalDataHelper.GetInstance(ProductDeviceFile);
            productId = helper.GetLine();

            // If the line from the helper equals the template line already read, the line after it
            // is taken instead.
            if (productId == productDev) //to skip the product template
                productId = helper.GetLine();

            if (String.IsNullOrEmpty(productId))
            {
                ShowMessageBox("Has no more ProductDevice!");
                return null;
            }
            return productDev+"\r\n"+productId;
        }
        public override int CancelTest()
        {
            isEnable = false;
            return 0;
        }
        /// <summary>
        /// Rounds up to a multiple of 4; for example, 13 becomes 16 and 12 stays 12.
        /// </summary>
        private int align4(int x)
        {
            if ((x % 4) == 0) return x;
            return ((4 - (x % 4)) + x);
        }
        /// <summary>
        /// Writes the key, a zero byte, the value length's low byte, a byte with the length's high
        /// bits ORed with the key length shifted left by 2, the version's low byte, '=', the value,
        /// that mixed byte again, and then an int 1 at the next 4-byte boundary. Example: key 'mac'
        /// and value 'ABC' at offset 64 fill 64 to 75, put the 1 at 76 to 79, and return 16.
        /// </summary>
        private int kvblock_set(String key, String val, Byte[] buffer, int offset, int version)
        {
            int ksize = key.Length;
            int vsize = val.Length;
            int size = align4(ksize + RW_FLAG_SIZE + vsize + 1);
            int size_all = size + 4;

            if (size_all > 0)
            {
                Byte vlen0 = (Byte)(vsize & 0xFF);
                Byte vlen1 = (Byte)((vsize >> 8) & 0xFF | (ksize << 2));
                System.Text.Encoding.Default.GetBytes(key).CopyTo(buffer, offset);
                offset += ksize;

                buffer[offset++] = 0;
                buffer[offset++] = vlen0;
                buffer[offset++] = vlen1;
                buffer[offset++] = (Byte)(version & 0xFF);
                buffer[offset++] = 0x3d;						////'='

                System.Text.Encoding.Default.GetBytes(val).CopyTo(buffer, offset);
                offset += vsize;
                buffer[offset++] = vlen1;
                //other 3 bytes is reserved=0
                System.BitConverter.GetBytes(1).CopyTo(buffer, align4(offset));
                offset += 4;
                return size_all;
            }

            return -1;
        }
    }
}
