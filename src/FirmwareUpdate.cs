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
    [XmlInclude(typeof(FirmUpdateTestCase))]
    [XmlInclude(typeof(AliDeviceInfoTestCase))]
    public abstract class XmodemTestCase : TestCase
    {
        #region 成员变量定义

        //XModem相关参数定义
        protected const byte STX = 0x02;
        protected const byte EOT = 0x04;
        protected const byte ACK = 0x06;
        protected const byte CAN = 0x18;
        protected const byte NAK = 0x15;
        protected const byte CTRLZ = 0x1a;
        protected const byte ESC = 27;

        protected bool isEnable = true;

        #endregion

        // For XModem send and burn flash
        protected ErrType burnStream(Stream aFile, int start, int total)
        {
            //Xmodem协议文件头
            byte[] buff = new byte[1030];
            int size;
            //包号
            byte seqNum = 0x01;
            //校验方式：大于0为CRC-CCITT，否则为累加和
            int crc = 1;
            int count = 0;
            // 已发送字节数
            int offset = 0;
            // 读取字节数
            int num;
            int maxTransferCount = 2;
            ErrType rt = ErrType.ErrNo;

            try
            {
                if (!_workingObject.Open(true))
                {
                    rt = ErrType.ErrOpenUart;
                    // Jumps past the transfer straight to Close, so the returned code is
                    // ErrOpenUart.
                    goto close;
                }

                FwupControl.UpdateProgressInfoCallback(0, total);

                FwupControl.UpdateProgressInfoCallback(1, start);

                while (true)
                {
                    if (!isEnable)
                    {
                        rt = ErrType.ErrUserCancel;
                        break;
                    }
                    //构造协议头
                    buff[0] = STX;
                    //有效数据字节长度
                    size = 1024;
                    buff[1] = seqNum;
                    buff[2] = (byte)(~(seqNum));

                    //剩余字节长度，如果剩余字节长度 大于1024，则传1024
                    num = (int)aFile.Length - offset;
                    // Every block carries 1024 data bytes; the last one is padded, e.g. a
                    // 1500-byte stream sends 1024 bytes, then 476 bytes plus CTRLZ and zeros.
                    if (num > size) num = size;

                    // num turns negative only once offset has passed the stream length, after the
                    // padded or empty final block has been acknowledged; then EOT is sent. An
                    // exact multiple of 1024 therefore sends an extra block that starts with
                    // CTRLZ.
                    if (num >= 0)
                    {
                        //清除缓存的有效协议数据内容
                        Array.Clear(buff, 3, size);

                        if (num == 0)
                        {
                            buff[3] = CTRLZ;
                        }
                        else
                        {
                            aFile.Read(buff, 3, num);
                            //最后一个包，则用0x1a补齐数据包
                            if (num < size)
                            {
                                buff[3 + num] = CTRLZ;
                            }
                        }
                        if (crc > 0)
                        {

                            byte[] data = new byte[size];
                            Array.Copy(buff, 3, data, 0, size);
                            // The CRC covers only the 1024 data bytes, not the STX, sequence and
                            // complement header, and is stored high byte first.
                            ushort crcData = CRCCompute.GetCRC_XModem(data, 0, size);

                            buff[size + 3] = (byte)((crcData >> 8) & 0xFF);
                            buff[size + 4] = (byte)(crcData & 0xFF);
                        }
                        else
                        {
                            //计算checksum
                            num = 0;
                            for (int i = 3; i < size + 3; ++i)
                            {
                                num += buff[i];
                            }
                            // Only used if crc is 0, where the frame is one byte shorter and
                            // carries an 8-bit sum.
                            buff[(size + 3)] = (byte)(num);
                        }


                        //maxTransferCount设置发送重试次数
                        for (count = 0; count < maxTransferCount; count++)
                        {
                            _workingObject.RXClear();
                            _workingObject.Send(buff, 0, size + 4 + (crc > 0 ? 1 : 0));
                            num = _workingObject.ReadByte();
                            switch (num)
                            {
                                case ACK://6
                                    // seqNum is a byte, so it wraps from 255 to 0, as XMODEM
                                    // expects.
                                    ++seqNum;//包号计数
                                    offset += size;
                                    // offset may run past the end after the padded block, so the
                                    // progress value is clamped to the stream length.
                                    FwupControl.UpdateProgressInfoCallback(1, start + (offset > (int)aFile.Length ? (int)aFile.Length : offset));
                                    goto NXTBLK;
                                case NAK://21
                                    break;
                                case CAN://24
                                    // Only two CAN bytes in a row count as a receiver abort; a
                                    // single CAN is handled as a failed attempt.
                                    num = _workingObject.ReadByte();
                                    if (num == CAN)
                                    {
                                        _workingObject.Send(new byte[] { ACK }, 0, 1);
                                        rt = ErrType.ErrTransferData;
                                        goto close;
                                    }
                                    break;
                            }
                        }

                        // Three CANs tell the receiver the sender has given up on this block.
                        _workingObject.Send(new byte[] { CAN }, 0, 1);
                        _workingObject.Send(new byte[] { CAN }, 0, 1);
                        _workingObject.Send(new byte[] { CAN }, 0, 1);
                        rt = ErrType.ErrTransferData;
                        break;

                    }
                    else
                    {
                        //发送结束符EOT,循环10次，重复发送
                        for (count = 0; count < 10; ++count)
                        {
                            _workingObject.RXClear();
                            _workingObject.Send(new byte[] { EOT }, 0, 1);
                            num = _workingObject.ReadByte();
                            if (num == ACK)
                            {
                                break;
                            }
                        }
                        if (num != ACK)
                        {
                            rt = ErrType.ErrTransferData;
                            break;
                        }
                        rt = ErrType.ErrNo;
                        break;
                    }
                NXTBLK: ;
                }
            }
            catch
            {
                // Any exception during the transfer, including a serial or stream error, is
                // reported as a transfer error, and the port is still closed below.
                rt = ErrType.ErrTransferData;
            }

            close:
            _workingObject.Close();
            return rt;
        }
    }

    [XmlType("AliDeviceInfoTestCase")]
    public class AliDeviceInfoTestCase : XmodemTestCase
    {
        private const int RW_FLAG_SIZE = 5;
        private uint _productDeviceLocation;
        private ILog log = LogManager.GetLogger("AliDeviceInfoTestCase");
        [XmlElement("ProductDeviceFile")]
        public string ProductDeviceFile { get; set; }

        [XmlElement("ProductDeviceLocation")]
        public string ProductDeviceLocation 
        { 
            get { return _productDeviceLocation.ToString("X"); }
            // The XML value is hex text without a prefix, e.g. "1A000" gives 0x1A000; invalid text
            // makes uint.Parse throw.
            set { _productDeviceLocation = uint.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        public override Int32 DoTest()
        {
            isEnable = true;

            string strProductDev = GetProductDev();
            if (!string.IsNullOrEmpty(strProductDev) && strProductDev.Contains("\r\n"))
            {
                // Line 1 of the text holds comma-separated keys and line 2 the matching values in
                // the same order; a key with no value makes ValString[index] throw.
                string[] temp = strProductDev.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                string[] KeyString = temp[0].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                string[] ValString = temp[1].Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                byte[] block = new byte[8192];
                // Records begin at offset 64 because the first 64 bytes are kept for the image
                // header that PrepareImgHeader writes.
                int count = 64;
                int ver = 1;
                for (int index = 0; index < KeyString.Length; index++)
                {
                    // Each record gets the next version number, starting at 1.
                    int num = kvblock_set(KeyString[index], ValString[index], block, count, ver++);
                    if (num <= 0)
                    {
                        break;
                    }
                    count += num;
                }

                // Adds 1024 zero bytes after the records, so the image length covers that reserved
                // area; block must have room for it within 8192 bytes.
                count += 1024;

                ImageHelper.PrepareImgHeader(block, 0, block, 64, (uint)(count - 64), 0x20080000, _productDeviceLocation);

                using (Stream st = new MemoryStream(block, 0, count))
                {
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

        private int kvblock_set(string key, string val, byte[] buffer, int offset, int version)
        {
            int k = key.Length;//key's length
            int v = val.Length;//val's length
            // For example, key "ab" and value "xyz" need 2+3+5+1 = 11 bytes, rounded up to 12; r
            // adds 4 for the trailing int, giving 16.
            int c = align4(k + v + RW_FLAG_SIZE + 1);//total length algin 4
            int r = c + 4;//sizeof(int)
            if (r > 0)
            {
                byte l = (byte)(v & 0xFF);
                // m holds the high bits of the value length in its low 2 bits and the key length
                // shifted left by 2, so the key length must stay below 64 to fit.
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
                // The int 1 goes at the next 4-byte-aligned position after the record, and r
                // counts that word. The sizes use string lengths, so they match the encoded bytes
                // only for single-byte characters.
                BitConverter.GetBytes(1).CopyTo(buffer, align4(offset));
                offset += 4;
                return r;
            }
            return -1;
        }
        #endregion
    }


}
