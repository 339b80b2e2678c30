/*
 * Converts between hex strings and byte arrays, and between marshaled structs and their raw bytes.
 */
using System;
using System.Runtime.InteropServices;


namespace FirmUpdate.Common
{
    /// <summary>
    /// Stateless; every member is static.
    /// </summary>
    public  class Struct_Transform
    {
        /// <summary>
        /// 将st转化成16进制数组
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string s)
        {
            // Spaces are dropped first, so "0A 1B" and "0A1B" both give {0x0A, 0x1B}. An odd
            // remaining length throws, because the last Substring(i, 2) runs past the end.
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }

        /// <summary>
        /// 将字符串转化为16进制byte数组，并转为16进制
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] HexStringToBytes(string str)
        {
            // Unlike HexStringToByteArray, this keeps spaces, and a space makes byte.Parse throw.
            // An odd trailing character is ignored: "ABC" gives {0xAB}.
            int byteLength = str.Length / 2;
            byte[] bytes = new byte[byteLength];
            for (int i = 0; i < byteLength; i++)
            {
                bytes[i] = byte.Parse(str.Substring(2 * i, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return bytes;
        }

        /// <summary>  
        /// 字节数组转16进制字符串  
        /// </summary>  
        /// <param name="bytes"></param>  
        /// <returns></returns>  
        public static string BytesToHexString(byte[] bs)
        {
            string hexString = string.Empty;
            for (int i = 0; i < bs.Length; i++)
            {
                // X2 writes two uppercase digits per byte, so {0x0A, 0xFF} gives "0AFF". The
                // string is rebuilt on each append.
                hexString += string.Format("{0:X2}", bs[i]);
            }
            return hexString;
        }

        /// <summary>  
        /// 字节数组转16进制字符串，指定起点，指定长度 
        /// </summary>  
        /// <param name="bytes"></param>  
        /// <returns></returns>  
        public static string BytesToHexString(byte[] bs, int index, int len)
        {
            string hexString = string.Empty;
            // Covers bs[index] through bs[index + len - 1]; a range past the end of the array
            // throws IndexOutOfRangeException.
            for (int i = index; i < index + len; i++)
            {
                hexString += string.Format("{0:X2}", bs[i]);
            }
            return hexString;
        }

        /// <summary>
        /// 结构体转换字节流
        /// </summary>
        /// <param name="structObj">要转换的结构体</param>
        /// <returns>转换后的字节流</returns>
        public static byte[] StructToBytes(object structObj)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structObj);
            //分配结构体大小的内存空间  
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // The finally frees the unmanaged block even when StructureToPtr throws, so a failed
            // conversion does not keep the allocation.
            try
            {
                //将结构体拷到分配好的内存空间  
                Marshal.StructureToPtr(structObj, structPtr, false);
                //创建byte数组  
                byte[] bytes = new byte[size];
                //从内存空间拷到byte数组  
                Marshal.Copy(structPtr, bytes, 0, size);
                //返回byte数组  
                return bytes;
            }
            finally
            {
                //释放内存空间  
                Marshal.FreeHGlobal(structPtr);
            }
        }

        /// <summary>
        /// 字节流转换结构体
        /// </summary>
        /// <param name="bytes">要转换的字节流</param>
        /// <param name="type">结构体类型</param>
        /// <returns></returns>
        public static object BytesToStruct(byte[] bytes, Type structType)
        {
            //得到结构体的大小
            int size = Marshal.SizeOf(structType);
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // Exactly Marshal.SizeOf(structType) bytes are copied from the start of bytes. A
            // shorter array makes Marshal.Copy throw, and extra trailing bytes are ignored.
            try
            {
                //将byte数组拷到分配好的内存空间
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
    }
}
