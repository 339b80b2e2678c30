/*
 * Builds and splits firmware images that start with a fixed-layout boot header, marshalled through
 * Struct_Transform. PrepareImgHeader fills a header for a body already in memory, checksums both
 * the body and the header with get_crc32, and copies the serialized header into a caller buffer.
 * SplitImg walks a stream of header-and-body records and returns each record as its own rewound
 * MemoryStream.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;

namespace FirmUpdate
{
    public class ImageHelper
    {
        private const uint IMG_HEAD_MAGIC_NO = 0xA0FFFF9F;

        /// <summary>
        /// Writes the header into bufferHead at offsetHead and checksums lenBin bytes of bufferBin
        /// from offsetBin; it always returns 0.
        /// </summary>
        public static int PrepareImgHeader(byte[] bufferHead, int offsetHead, 
            byte[] bufferBin, int offsetBin, uint lenBin, uint headerAddr, uint imgAddr)
        {
            __T_BOOTER header = new __T_BOOTER();
            var specialCmd = new uTils.SpecialCmd();
            header.magic_no = IMG_HEAD_MAGIC_NO;
            header.run_img_addr = imgAddr;
            header.img_header_addr = headerAddr;
            header.img_type = 1;
            header.zip_type = 0;
            header.run_img_len = lenBin;
            header.ver0 = 0x2e302e31;
            header.ver1 = 0x000A3130;
            header.run_org_checksum = specialCmd.get_crc32(bufferBin, offsetBin, (int)header.run_img_len, 0);
            // The header is serialized twice because hd_checksum must be computed over header
            // bytes that do not yet hold it. Only the first 60 serialized bytes are covered, and
            // the second serialization carries the result into the copied bytes.
            var headTemp = Struct_Transform.StructToBytes(header);
            header.hd_checksum = specialCmd.get_crc32(headTemp, 0, 60, 0);
            headTemp = Struct_Transform.StructToBytes(header);
            headTemp.CopyTo(bufferHead, offsetHead);
            return 0;
        }

        public static List<Stream> SplitImg(Stream fls)
        {
            if (fls == null)
            {
                return null;
            }
            var fw = new byte[1030];
            __T_BOOTER hd = new __T_BOOTER();
            int len = (int)fls.Length;
            List<Stream> result = new List<Stream>();
            // Each pass consumes one header, then run_img_len body bytes, then a 128-byte trailer
            // when flagged. len counts down the bytes still unclaimed, so the loop stops once no
            // more than one header's worth remains.
            while (len > System.Runtime.InteropServices.Marshal.SizeOf(hd))
            {
                fls.Read(fw, 0, System.Runtime.InteropServices.Marshal.SizeOf(hd));
                hd = (__T_BOOTER)Struct_Transform.BytesToStruct(fw, typeof(__T_BOOTER));
                Stream subFstream = new MemoryStream();
                subFstream.Write(fw, 0, System.Runtime.InteropServices.Marshal.SizeOf(hd));
                len -= System.Runtime.InteropServices.Marshal.SizeOf(hd);
                int tmpLen = (int)hd.run_img_len;
                len -= tmpLen;
                while (tmpLen > 0)
                {
                    // Copies the body in chunks no larger than the 1030-byte scratch buffer.
                    int readLen = (tmpLen > fw.Length) ? fw.Length : tmpLen;
                    // Only the bytes actually read are copied; a stream that ends early ends the
                    // body there.
                    readLen = fls.Read(fw, 0, readLen);
                    if (readLen == 0)
                        break;
                    subFstream.Write(fw, 0, readLen);
                    tmpLen -= readLen;
                }
                // When bit 0x100 of img_type is set, a 128-byte block follows the body and stays
                // in the same sub-stream.
                if ((hd.img_type & 0x100) > 0)
                {
                    subFstream.Write(fw, 0, fls.Read(fw, 0, 128));
                    len -= 128;
                }
                subFstream.Seek(0, SeekOrigin.Begin);
                result.Add(subFstream);
            }
            return result;
        }
    }
}
