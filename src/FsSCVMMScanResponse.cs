using System.Runtime.InteropServices;
namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsSCVMMScanResponse
    {
        public int ret_error_code;
        public int scan_result_len;
        /// <summary>
        /// 1048576-byte inline buffer; scan_result_len gives how many bytes are used.
        /// </summary>
        public fixed byte result_json_data[(1024*1024)];//1mb
    }
}
