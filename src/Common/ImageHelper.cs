/*
 * Builds and splits firmware images made of a fixed-size __T_BOOTER header followed by a body.
 * PrepareImgHeader fills a header with the header and run addresses, the body length and a CRC32
 * of the body, adds a CRC32 of the header itself, and copies the serialized header into a caller
 * buffer. SplitImg walks a stream of images laid end to end, using each header's run_img_len to
 * know how many body bytes follow, and returns one rewound MemoryStream per image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace FirmUpdate.Common
{
    /// <summary>
    /// 固件图片文件的帮助类
    /// </summary>
    public class ImageHelper
    {
        private const uint IMG_HEAD_MAGIC_NO = 0xA0FFFF9F;

        /// <summary>
        /// 添加镜像头
        /// </summary>
        /// <param name="bufferBin"> 镜像体 </param>
        /// <param name="bufferHead"> 头缓冲区 </param>
        /// <param name="imgAddr"> 运行地址 </param>
        /// <returns> 错误码 </returns>
        public static int PrepareImgHeader(byte[] bufferHead, int offsetHead, byte[] bufferBin, int offsetBin, uint lenBin, uint headerAddr, uint imgAddr)
        {
            var header = new __T_BOOTER();
            var specialCmd = new SpecialCmd();

            header.magic_no = IMG_HEAD_MAGIC_NO;
            header.run_img_addr = imgAddr;         // Link code at this addr
            header.img_header_addr = headerAddr;    // bootloader's offset
            header.img_type = 1;                    // c code 
            header.zip_type = 0;
            header.run_img_len = lenBin;
            header.ver0 = 0x2E302E31;
            header.ver1 = 0x000A3130;


            // The body checksum covers exactly lenBin bytes starting at offsetBin, so bufferBin
            // must hold that many bytes after the offset.
            header.run_org_checksum = specialCmd.get_crc32(bufferBin, offsetBin, (int)lenBin, 0x00);
            byte[] headTemp = Struct_Transform.StructToBytes(header);

            // The header checksum is taken over the first 60 bytes of the header as serialized
            // before hd_checksum is assigned, so the struct is serialized a second time to carry
            // it; bufferHead must have room for the whole struct at offsetHead.
            header.hd_checksum = specialCmd.get_crc32(headTemp, 0, 60, 0x00);

            headTemp = Struct_Transform.StructToBytes(header);
            headTemp.CopyTo(bufferHead, offsetHead);

            return 0;
        }

        /// <summary>
        /// 将固件按镜像头个数分割.
        /// </summary>
        public static List<Stream> SplitImg(Stream fls)
        {
            // Call with filestream.

            if (fls == null)
            {
                return null;
            }

            // Each header is read into this 1030-byte buffer, so the header struct must fit in it;
            // body bytes pass through it in chunks of at most 1030, e.g. a run_img_len of 2500 is
            // read as 1030, 1030 and 440.
            var imgBuf = new byte[1030];

            var hd = new __T_BOOTER();
            var len = (int)fls.Length;

            var result = new List<Stream>();

            // len counts the stream bytes not yet taken by earlier images; splitting stops once no
            // more than one header's worth remains.
            while (len > Marshal.SizeOf(hd))
            {
                fls.Read(imgBuf, 0, Marshal.SizeOf(hd));
                
                hd = (__T_BOOTER)Struct_Transform.BytesToStruct(imgBuf, typeof(__T_BOOTER));

                var img = new MemoryStream();
                img.Write(imgBuf, 0, Marshal.SizeOf(hd));

                len -= Marshal.SizeOf(hd);

                int lenImg = (int)hd.run_img_len;
                len -= lenImg;

                while (lenImg > 0)
                {
                    int readLen = lenImg > imgBuf.Length ? imgBuf.Length : lenImg;

                    // Only the bytes actually read go into the image; a stream that ends early
                    // ends the body there.
                    readLen = fls.Read(imgBuf, 0, readLen);
                    if (readLen == 0)
                        break;

                    img.Write(imgBuf, 0, readLen);

                    lenImg -= readLen;
                }

                // When bit 0x100 of img_type is set, up to 128 more bytes follow the body and are
                // kept in the same image stream.
                if ((hd.img_type & 0x100) > 0)
                {
                    img.Write(imgBuf, 0, fls.Read(imgBuf, 0, 128));

                    len -= 128;
                }

                // Each image stream is rewound so callers read it from its header.
                img.Seek(0, SeekOrigin.Begin);

                result.Add(img);
            }

            return result;
        }
    }
}
