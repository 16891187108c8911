using System.Runtime.InteropServices;
namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsSCVMMScanResponse
    {
        public int ret_error_code;
        public int scan_result_len;
        /// <summary>
        /// 1048576 bytes on the wire; scan_result_len gives how many are used. They are marshalled
        /// from an array, since Mono refuses a value type bigger than 1 MB.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024 * 1024)]
        public byte[] result_json_data;//1mb
    }
}
