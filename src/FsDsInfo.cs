/*
 * Datastore record with two inline buffers followed by two 64-bit sizes: 128 + 256 + 16 = 400
 * bytes. A list wrapper holds a count plus a managed array, so the array itself is not inline.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    /// <summary>
    /// 兼容老版本的数据储存目志信息      size:128+256+8*2 total 400
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FsDsInfo
    {
        public fixed byte ds_name[128];     ///< 数据储存目志名称
        public fixed byte ds_path[256];     ///< 数据储存目志路径
        public ulong ds_size;               ///< 全部大小
        public ulong ds_avail;              ///< 可用大小
    }

    struct FsDsInfoList
    {
        public int ds_count;              ///< DS数目
        public int reserved;
        public FsDsInfo[] ds_list;         ///< 数据储存列表指针
    }
}
