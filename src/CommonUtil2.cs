using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HyperVBackup
{
    /// <summary>
    /// Byte and text helpers for the fixed buffers of the packet structs. None of them writes past
    /// the length it is given.
    /// </summary>
    static unsafe class CommonUtil2
    {
        public static byte[] SubByte(byte[] src, int start, int length)
        {
            byte[] sub = new byte[length];
            Array.Copy(src, start, sub, 0, length);
            return sub;
        }

        public static byte[] ToByteArray(byte* src, int length)
        {
            byte[] bytes = new byte[length];
            Marshal.Copy((IntPtr)src, bytes, 0, length);
            return bytes;
        }

        public static void memset(byte* dst, int value, int length)
        {
            for (int i = 0; i < length; i++)
            {
                dst[i] = (byte)value;
            }
        }

        public static void memcpy_s(byte* dst, int dstLength, byte* src, int srcLength)
        {
            Buffer.MemoryCopy(src, dst, dstLength, Math.Min(dstLength, srcLength));
        }

        public static void bytecpy_s(byte* dst, int dstLength, byte[] src)
        {
            Marshal.Copy(src, 0, (IntPtr)dst, Math.Min(dstLength, src.Length));
        }

        /// <summary>
        /// The text up to the first NUL, or all length bytes when there is none.
        /// </summary>
        public static string BytesToString(byte* src, int length)
        {
            int end = 0;
            while (end < length && src[end] != 0)
            {
                end++;
            }
            return Encoding.Default.GetString(ToByteArray(src, end));
        }

        /// <summary>
        /// The uuid fields carry a GUID as text; text that is no GUID gives Guid.Empty.
        /// </summary>
        public static Guid BytesToGUID(byte* src, int length)
        {
            Guid guid;
            Guid.TryParse(BytesToString(src, length), out guid);
            return guid;
        }

        public static void GUIDToBytes(Guid guid, byte* dst, int length)
        {
            strtobytes((char*)dst, length, guid.ToString());
        }

        /// <summary>
        /// Its callers pass byte buffers cast to char*, so it writes one byte per character and a
        /// closing NUL when there is room.
        /// </summary>
        public static void strtobytes(char* dst, int length, string text)
        {
            byte* bytes = (byte*)dst;
            int i = 0;
            for (; i < length && i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            if (i < length)
            {
                bytes[i] = 0;
            }
        }
    }
}
