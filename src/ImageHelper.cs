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
        /// Fills a __T_BOOTER header for the image in bufferBin and copies it into bufferHead at
        /// offsetHead; always returns 0.
        /// </summary>
        public static int PrepareImgHeader(byte[] bufferHead, int offsetHead, 
            byte[] bufferBin, int offsetBin, uint lenBin, uint headerAddr, uint imgAddr)
        {
            __T_BOOTER hhfHeader = new __T_BOOTER();
            var foo = new uTils.SpecialCmd();
            hhfHeader.magic_no = IMG_HEAD_MAGIC_NO;
            hhfHeader.run_img_addr = imgAddr;
            hhfHeader.img_header_addr = headerAddr;
            hhfHeader.img_type = 1;
            hhfHeader.zip_type = 0;
            hhfHeader.run_img_len = lenBin;
            hhfHeader.ver0 = 0x2e302e31;
            hhfHeader.ver1 = 0x000A3130;
            // CRC-32 over exactly lenBin bytes of the image, starting at offsetBin.
            hhfHeader.run_org_checksum = foo.get_crc32(bufferBin, offsetBin, (int)hhfHeader.run_img_len, 0);
            var thb = Struct_Transform.StructToBytes(hhfHeader);
            // The header checksum covers the first 60 serialized bytes, which is why the struct is
            // serialized again after setting hd_checksum.
            hhfHeader.hd_checksum = foo.get_crc32(thb, 0, 60, 0);
            thb = Struct_Transform.StructToBytes(hhfHeader);
            thb.CopyTo(bufferHead, offsetHead);
            return 0;
        }

        /// <summary>
        /// Splits a concatenated firmware file into one stream per image, each holding its header
        /// and body and rewound to the start; returns null for a null input.
        /// </summary>
        public static List<Stream> SplitImg(Stream fls)
        {
            if (fls == null)
            {
                return null;
            }
            var fw = new byte[1030];
            __T_BOOTER hff = new __T_BOOTER();
            int len = (int)fls.Length;
            List<Stream> slffs = new List<Stream>();
            // Stops once no more than a header's worth of bytes remains, so a trailing fragment of
            // that size or less is dropped.
            while (len > System.Runtime.InteropServices.Marshal.SizeOf(hff))
            {
                fls.Read(fw, 0, System.Runtime.InteropServices.Marshal.SizeOf(hff));
                hff = (__T_BOOTER)Struct_Transform.BytesToStruct(fw, typeof(__T_BOOTER));
                Stream subFstream = new MemoryStream();
                subFstream.Write(fw, 0, System.Runtime.InteropServices.Marshal.SizeOf(hff));
                len -= System.Runtime.InteropServices.Marshal.SizeOf(hff);
                int tmpLen = (int)hff.run_img_len;
                // Subtracted before the body is copied, so a run_img_len larger than what remains
                // drives len negative and ends the outer loop after this image.
                len -= tmpLen;
                while (tmpLen > 0)
                {
                    int num1 = (tmpLen > fw.Length) ? fw.Length : tmpLen;
                    // Only the bytes actually read are copied; a stream that ends early ends the
                    // body there.
                    num1 = fls.Read(fw, 0, num1);
                    if (num1 == 0)
                        break;
                    subFstream.Write(fw, 0, num1);
                    tmpLen -= num1;
                }
                // Bit 0x100 of img_type marks an image followed by a 128-byte trailer, which is
                // copied along with it.
                if ((hff.img_type & 0x100) > 0)
                {
                    subFstream.Write(fw, 0, fls.Read(fw, 0, 128));
                    len -= 128;
                }
                subFstream.Seek(0, SeekOrigin.Begin);
                slffs.Add(subFstream);
            }
            return slffs;
        }
    }
}
