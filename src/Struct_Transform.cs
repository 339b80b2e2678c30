/*
 * Converts between hex text and byte arrays, and between marshalable structures and their raw
 * bytes. The hex helpers work on pairs of digits. The structure helpers copy through a temporary
 * unmanaged buffer sized by Marshal.SizeOf, which a finally block frees even when marshaling
 * throws.
 */
using System;
using System.Runtime.InteropServices;

namespace FirmUpdate
{
    public class Struct_Transform
    {
        //hexString to byte[]
        public static byte[] HexStringToByteArray(string s)
        {
            // Spaces are dropped first, so "0A 1b" becomes "0A1b" and yields {0x0A, 0x1B}; each
            // following pair of characters is parsed as base 16.
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
            {
                buffer[i / 2] = (byte)Convert.ToByte(s.Substring(i, 2), 16);
            }
            return buffer;
        }

        /// <summary>
        /// Unlike HexStringToByteArray, spaces are kept, and len rounds down, so a trailing odd
        /// digit is ignored: "ABC" yields {0xAB}.
        /// </summary>
        public static byte[] HexStringToBytes(string str)
        {
            int len = str.Length / 2;
            byte[] bytes = new byte[len];

            for (int i = 0; i < len; i++)
            {
                bytes[i] = byte.Parse(str.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return bytes;
        }

        /// <summary>
        /// Each byte becomes two uppercase digits, so {0x0A, 0xFF} gives "0AFF"; an empty array
        /// gives an empty string.
        /// </summary>
        public static string BytesToHexString(byte[] bs)
        {
            string result = "";
            int len = bs.Length;
            for (int i = 0; i < len; i++)
            {
                result += String.Format("{0:X2}", bs[i]);
            }

            return result;
        }

        public static string BytesToHexString(byte[] bs, int index, int len)
        {
            string result = "";
            // Covers bs[index] through bs[index + len - 1]; index 2 with len 3 formats the bytes
            // at 2, 3 and 4.
            int length = len + index;

            for (int i = index; i < length; i++)
            {
                result += String.Format("{0:X2}", bs[i]);
            }

            return result;
        }

        #region Struct-Bytes Transform
        ///<summary>
        ///结构体->[]byte
        ///</summary>
        ///<paramname="structObj">要转换的结构体</param>
        ///<returns>转换后的byte数组</returns>
        public static byte[] StructToBytes(object structObj)
        {
            //获取结构体大小
            int size = Marshal.SizeOf(structObj);
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将结构体拷到分配好的内存空间
            try
            {
                // The false argument skips freeing any old contents of the newly allocated buffer
                // before the structure is written into it.
                Marshal.StructureToPtr(structObj, structPtr, false);
                //创建byte数组
                byte[] bytes = new byte[size];
                //复制结构体
                Marshal.Copy(structPtr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }
        ///<summary>
        ///byte数组->结构体
        ///</summary>
        ///<param name="bytes">byte数组</param>
        ///<param name="structType">结构体类型</param>
        ///<returns>转换后的结构体</returns>
        public static object BytesToStruct(byte[] bytes, Type structType)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structType);
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷到分配好的内存空间
            try
            {
                // bytes must hold at least Marshal.SizeOf(structType) bytes, otherwise
                // Marshal.Copy throws.
                Marshal.Copy(bytes, 0, structPtr, size);
                //将内存空间转换为目标结构体
                return Marshal.PtrToStructure(structPtr, structType);
            }
            finally
            {
                //释放内存空间
                Marshal.FreeHGlobal(structPtr);
            }
        }
        #endregion
    }
}
