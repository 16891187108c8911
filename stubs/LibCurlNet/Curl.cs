// Replacement for libcurl.NET (SeasideResearch.LibCurlNet): the members the agent calls, with
// libcurl's own numbers, handing every transfer to Debian's libcurl (libcurl.so.4).
using System;
using System.Runtime.InteropServices;

namespace SeasideResearch.LibCurlNet
{
    public enum CURLinitFlag
    {
        CURL_GLOBAL_ALL = 3,
    }

    public enum CURLcode
    {
        CURLE_OK = 0,
        CURLE_ABORTED_BY_CALLBACK = 42,
    }

    /// <summary>
    /// libcurl numbers its options by the kind of value: below 10000 a long, from 10000 a pointer
    /// or string, from 20000 a callback, from 30000 a 64-bit offset.
    /// </summary>
    public enum CURLoption
    {
        CURLOPT_VERBOSE = 41,
        CURLOPT_NOPROGRESS = 43,
        CURLOPT_NOBODY = 44,
        CURLOPT_FAILONERROR = 45,
        CURLOPT_POST = 47,
        CURLOPT_MAXCONNECTS = 71,
        CURLOPT_FILE = 10001,
        CURLOPT_URL = 10002,
        CURLOPT_RANGE = 10007,
        CURLOPT_READDATA = 10009,
        CURLOPT_WRITEFUNCTION = 20011,
        CURLOPT_READFUNCTION = 20012,
        CURLOPT_PROGRESSFUNCTION = 20056,
        CURLOPT_RESUME_FROM_LARGE = 30116,
        CURLOPT_POSTFIELDSIZE_LARGE = 30120,
    }

    public enum CURLINFO
    {
        CURLINFO_RESPONSE_CODE = 0x200002,
        CURLINFO_CONTENT_LENGTH_DOWNLOAD = 0x30000F,
    }

    public static class Curl
    {
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_global_init(long flags);
        [DllImport("libcurl.so.4")]
        private static extern void curl_global_cleanup();

        public static CURLcode GlobalInit(int flags)
        {
            return curl_global_init(flags);
        }

        public static void GlobalCleanup()
        {
            curl_global_cleanup();
        }
    }

    /// <summary>
    /// One easy handle. The objects set as READDATA or FILE stay managed and are handed to the
    /// read and write callbacks as their extraData.
    /// </summary>
    public class Easy
    {
        public delegate int ReadFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int WriteFunction(byte[] buf, int size, int nmemb, object extraData);
        public delegate int ProgressFunction(object extraData, double dlTotal, double dlNow, double ulTotal, double ulNow);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate UIntPtr NativeDataFunction(IntPtr buf, UIntPtr size, UIntPtr nmemb, IntPtr userdata);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NativeProgressFunction(IntPtr clientp, double dlTotal, double dlNow, double ulTotal, double ulNow);

        [DllImport("libcurl.so.4")]
        private static extern IntPtr curl_easy_init();
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, long value);
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, string value);
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_setopt(IntPtr handle, CURLoption option, Delegate value);
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_perform(IntPtr handle);
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_getinfo(IntPtr handle, CURLINFO info, out double value);
        [DllImport("libcurl.so.4")]
        private static extern CURLcode curl_easy_getinfo(IntPtr handle, CURLINFO info, out long value);
        [DllImport("libcurl.so.4")]
        private static extern void curl_easy_cleanup(IntPtr handle);

        private IntPtr m_handle;
        private ReadFunction m_read;
        private WriteFunction m_write;
        private ProgressFunction m_progress;
        private object m_readData;
        private object m_writeData;
        // Held here so that the collector keeps them while libcurl may call them.
        private readonly NativeDataFunction m_nativeRead;
        private readonly NativeDataFunction m_nativeWrite;
        private readonly NativeProgressFunction m_nativeProgress;

        public Easy()
        {
            m_handle = curl_easy_init();
            m_nativeRead = OnRead;
            m_nativeWrite = OnWrite;
            m_nativeProgress = OnProgress;
        }

        public CURLcode SetOpt(CURLoption option, object value)
        {
            switch (option)
            {
                case CURLoption.CURLOPT_READFUNCTION:
                    m_read = (ReadFunction)value;
                    return curl_easy_setopt(m_handle, option, m_nativeRead);
                case CURLoption.CURLOPT_WRITEFUNCTION:
                    m_write = (WriteFunction)value;
                    return curl_easy_setopt(m_handle, option, m_nativeWrite);
                case CURLoption.CURLOPT_PROGRESSFUNCTION:
                    m_progress = (ProgressFunction)value;
                    return curl_easy_setopt(m_handle, option, m_nativeProgress);
                case CURLoption.CURLOPT_READDATA:
                    m_readData = value;
                    return CURLcode.CURLE_OK;
                case CURLoption.CURLOPT_FILE:
                    m_writeData = value;
                    return CURLcode.CURLE_OK;
            }
            if (value is string)
                return curl_easy_setopt(m_handle, option, (string)value);
            return curl_easy_setopt(m_handle, option, value is bool ? ((bool)value ? 1L : 0L) : Convert.ToInt64(value));
        }

        public CURLcode Perform()
        {
            return curl_easy_perform(m_handle);
        }

        public CURLcode GetInfo(CURLINFO info, ref double value)
        {
            return curl_easy_getinfo(m_handle, info, out value);
        }

        public CURLcode GetInfo(CURLINFO info, ref int value)
        {
            long number;
            CURLcode ret = curl_easy_getinfo(m_handle, info, out number);
            value = (int)number;
            return ret;
        }

        public void Cleanup()
        {
            curl_easy_cleanup(m_handle);
            m_handle = IntPtr.Zero;
        }

        private UIntPtr OnRead(IntPtr buf, UIntPtr size, UIntPtr nmemb, IntPtr userdata)
        {
            byte[] data = new byte[(int)size * (int)nmemb];
            int count = m_read(data, (int)size, (int)nmemb, m_readData);
            Marshal.Copy(data, 0, buf, count);
            return (UIntPtr)count;
        }

        private UIntPtr OnWrite(IntPtr buf, UIntPtr size, UIntPtr nmemb, IntPtr userdata)
        {
            byte[] data = new byte[(int)size * (int)nmemb];
            Marshal.Copy(buf, data, 0, data.Length);
            return (UIntPtr)m_write(data, (int)size, (int)nmemb, m_writeData);
        }

        private int OnProgress(IntPtr clientp, double dlTotal, double dlNow, double ulTotal, double ulNow)
        {
            // The progress callback always gets null as extraData in this stub, and
            // CURLOPT_PROGRESSDATA is not stored. libcurl.NET instead passes the object set with
            // that option.
            return m_progress(null, dlTotal, dlNow, ulTotal, ulNow);
        }
    }
}
