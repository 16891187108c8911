using System;
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    /// <summary>
    /// Copies packet structs to and from their raw wire bytes.
    /// </summary>
    static class ByteConvertHelper
    {
        public static byte[] Object2Bytes(object obj)
        {
            int size = Marshal.SizeOf(obj);
            byte[] bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroed first: an array field left null is not written by the marshaller.
                Marshal.Copy(bytes, 0, buffer, size);
                Marshal.StructureToPtr(obj, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            return bytes;
        }

        /// <summary>
        /// Bytes past the end of a short array are read as zero, so a body shorter than the struct
        /// leaves its last fields empty.
        /// </summary>
        public static object Bytes2Object(byte[] bytes, Type type)
        {
            int size = Marshal.SizeOf(type);
            byte[] whole = new byte[size];
            Array.Copy(bytes, whole, Math.Min(size, bytes.Length));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(whole, 0, buffer, size);
                return Marshal.PtrToStructure(buffer, type);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
