/*
 * Packs one firmware block into a fixed 528-byte frame: Num and Sum as 2-byte values in
 * BitConverter's host byte order, then the 512 data bytes, then a CRC32 over those first 516
 * bytes, then 8 pad bytes; Crc is recomputed on every toByteArray call.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FirmUpdate
{
    class FW_BLK
    {
        public UInt16 Num;
        public UInt16 Sum;
        public UInt32 Crc;
        public byte[] Data = new byte[512];
        public byte[] Pad = new byte[8];
        public FW_BLK()
        {

        }

        public byte[] toByteArray()
        {
            int offset = 0;
            byte[] buffer = new byte[528];
            BitConverter.GetBytes(Num).CopyTo(buffer, offset); offset += 2;
            BitConverter.GetBytes(Sum).CopyTo(buffer, offset); offset += 2;

            Data.CopyTo(buffer, offset); offset += 512;
            Crc = (UInt32)CRC32.get_crc(buffer, 516);
            BitConverter.GetBytes(Crc).CopyTo(buffer, offset); offset += 4;
            Pad.CopyTo(buffer, offset); offset += 8;

            return buffer;
        }
    }
}
