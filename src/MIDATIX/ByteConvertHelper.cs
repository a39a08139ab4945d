/*
 * Converts between objects and raw bytes in two ways: by marshaling a fixed-layout value to and
 * from its unmanaged memory image, and by deserializing a BinaryFormatter stream. The serial
 * packet code in decode uses the marshaling pair to build and parse packet headers and checksums.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace MIDATIX
{
    /// <summary>
    /// 字节数组转换类。
    /// </summary>
    class ByteConvertHelper
    {
        /// <summary>
        /// 将对象转换为byte数组
        /// </summary>
        /// <param name="obj">被转换对象</param>
        /// <returns>转换后byte数组</returns>
        public static byte[] Object2Bytes(object obj)
        {
            // The buffer is sized to the unmanaged size of obj and pinned, so the marshaler can
            // write into it at a fixed address; the handle is freed even if marshaling throws.
            byte[] buff = new byte[Marshal.SizeOf(obj)];
            GCHandle handle = GCHandle.Alloc(buff, GCHandleType.Pinned);
            try
            {
                IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(buff, 0);
                Marshal.StructureToPtr(obj, ptr, true);
            }
            finally
            {
                handle.Free();
            }

            return buff;
        }


        /// <summary> 
        /// 将byte数组转换为结构。 
        /// </summary> 
        /// <param name="buff">byte数组</param> 
        /// <param name="typ">结构类型</param> 
        /// <returns>转换后的结构</returns> 
        public static object Bytes2Object(byte[] buff, Type typ)
        {
            int len = Marshal.SizeOf(typ);
            IntPtr i = Marshal.AllocHGlobal(len);
            try
            {
                // Copies exactly Marshal.SizeOf(typ) bytes, so buff must hold at least that many,
                // and extra trailing bytes are ignored; this lets a larger receive buffer be read
                // as just its leading header.
                Marshal.Copy(buff, 0, i, len);
                return Marshal.PtrToStructure(i, typ);
            }
            finally
            {
                Marshal.FreeHGlobal(i);
            }

        }
        /// <summary>
        /// 将byte数组转换为对象。
        /// </summary>
        /// <param name="buff">字符数组</param>
        /// <returns></returns>
        public static object Bytes2Object(byte[] buff)
        {
            Object recvobj;
            //反序列化成对象。
            using (MemoryStream stream = new MemoryStream(buff))
            {
                IFormatter formatter = new BinaryFormatter();
                // Reads one object graph from the start of buff.
                recvobj = formatter.Deserialize(stream);
            }
            return recvobj;

        }
    }
}
