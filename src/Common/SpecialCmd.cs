using System;

namespace FirmUpdate.Common
{
    /// <summary>
    /// Frames a ROM special command: 0x21, the count of bytes after byte 2 (len + 6, LE16), a
    /// CRC-16/CCITT-FALSE over the command word and payload (LE16), the command as LE32, then the
    /// payload. For example RD_MAC (0x38) is 21 06 00 EA 2D 38 00 00 00.
    /// </summary>
    public class SpecialCmd
    {
        public int tls_test_specialcmd(byte cmd, byte[] data, int len, ref byte[] buf)
        {
            if (buf == null || buf.Length < 9 + len)
                buf = new byte[9 + len];
            buf[0] = 0x21;
            buf[1] = (byte)((len + 6) & 0xFF);
            buf[2] = (byte)(((len + 6) >> 8) & 0xFF);
            BitConverter.GetBytes((uint)cmd).CopyTo(buf, 5);
            if (len > 0)
                Array.Copy(data, 0, buf, 9, len);
            ushort crc = CRCCompute.GetCRC16(buf, 5, len + 4, 0xFFFF);
            buf[3] = (byte)(crc & 0xFF);
            buf[4] = (byte)((crc >> 8) & 0xFF);
            return 9 + len;
        }

        /// <summary>
        /// Standard CRC-32 (reflected, poly 0xEDB88320); init is the CRC of what came before, so
        /// get_crc32(b, 0, n, 0) is the CRC of b[0..n-1].
        /// </summary>
        public uint get_crc32(byte[] buf, int offset, int len, uint init)
        {
            uint crc = ~init;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= buf[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }

    /// <summary>
    /// CRC-16/XMODEM (poly 0x1021, init 0), as the XMODEM-1K blocks carry it.
    /// </summary>
    public class CRCCompute
    {
        public static ushort GetCRC_XModem(byte[] buf, int offset, int len)
        {
            return GetCRC16(buf, offset, len, 0);
        }

        /// <summary>CRC-16 with poly 0x1021, not reflected; init 0xFFFF gives CRC-16/CCITT-FALSE.</summary>
        internal static ushort GetCRC16(byte[] buf, int offset, int len, ushort init)
        {
            ushort crc = init;
            for (int i = offset; i < offset + len; i++)
            {
                crc ^= (ushort)(buf[i] << 8);
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
