/*
 * Gives derived test cases a way to send a stream as XMODEM-1K over the working object's serial
 * port; XmlInclude lets the serializer handle the two listed subclasses wherever an XmodemTestCase
 * is expected. burnStream opens the port and reports progress. It then sends 1029-byte blocks one
 * at a time (STX, sequence, its complement, 1024 data bytes, CRC-16 high byte first) and finishes
 * with EOT. A cleared isEnable, a double CAN from the receiver, a block refused twice or any
 * exception ends the transfer with an ErrType, and the port is closed on every path.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using FirmUpdate.Common;

namespace FirmUpdate.TestCases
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

        /// <summary>
        /// Read before each block; when false, the loop stops with ErrUserCancel and sends nothing
        /// further, not even CAN.
        /// </summary>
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
            // Each block is sent at most twice; if neither try is ACKed, three CANs are sent and
            // the result is ErrTransferData.
            int maxTransferCount = 2;
            ErrType rt = ErrType.ErrNo;

            try
            {
                if (!_workingObject.Open(true))
                {
                    rt = ErrType.ErrOpenUart;
                    goto close;
                }

                // The callback first gets 0 with total, then 1 with start. After each ACK it gets
                // start plus the bytes sent so far, so this stream's progress is counted on top of
                // start.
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
                    // Example: a 2500-byte stream gives blocks of 1024, 1024 and 452 bytes; after
                    // the third ACK, offset is 3072, num is -572 and the EOT branch runs.
                    if (num > size) num = size;

                    if (num >= 0)
                    {
                        //清除缓存的有效协议数据内容
                        Array.Clear(buff, 3, size);

                        // When the length is a multiple of 1024, or zero, one more block holding a
                        // single CTRLZ is sent before EOT.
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
                                // Only one CTRLZ follows the data; the rest of the block stays
                                // zero from Array.Clear.
                                buff[3 + num] = CTRLZ;
                            }
                        }
                        if (crc > 0)
                        {

                            byte[] data = new byte[size];
                            Array.Copy(buff, 3, data, 0, size);
                            ushort crcData = CRCCompute.GetCRC_XModem(data, 0, size);

                            // The CRC covers all 1024 data bytes, padding included, and is stored
                            // high byte first.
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
                            buff[(size + 3)] = (byte)(num);
                        }


                        //maxTransferCount设置发送重试次数
                        for (count = 0; count < maxTransferCount; count++)
                        {
                            // Stale input is dropped first, so the byte read next is the reply to
                            // this block.
                            _workingObject.RXClear();
                            _workingObject.Send(buff, 0, size + 4 + (crc > 0 ? 1 : 0));
                            num = _workingObject.ReadByte();
                            switch (num)
                            {
                                case ACK://6
                                    ++seqNum;//包号计数
                                    offset += size;
                                    FwupControl.UpdateProgressInfoCallback(1, start + (offset > (int)aFile.Length ? (int)aFile.Length : offset));
                                    goto NXTBLK;
                                case NAK://21
                                    break;
                                case CAN://24
                                    // Only two CANs in a row abort: they are ACKed and end with
                                    // ErrTransferData, while a lone CAN counts as one failed try.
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
                            // EOT is sent up to ten times until it is ACKed; without an ACK the
                            // result is ErrTransferData, otherwise ErrNo.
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
                rt = ErrType.ErrTransferData;
            }

            close:
            _workingObject.Close();
            return rt;
        }
    }
}
