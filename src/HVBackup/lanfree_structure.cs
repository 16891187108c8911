/*
 * Fixed-size structures for lan-free native interop. Each text field is an inline 256-byte buffer,
 * so the structs hold no references and can be passed as one flat block of memory.
 */
using System;
using System.Runtime.InteropServices;

namespace HVBackup
{
    /// <summary>
    /// Sequential layout keeps the fields in declared order. AdapterInfo therefore takes 512 bytes:
    /// the node buffer at offset 0 and the name buffer at offset 256.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct AdapterInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public fixed byte node_wwn[256];    //adpter wwn
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public fixed byte adapter_name[256];    //adpter server-name
    };
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct LunDiskInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public fixed byte disk_name[256];   //hardware disk name
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public fixed byte disk_serial_id[256];    //hardware disk serial_id
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public fixed byte disk_mount_dir[256];    //hardware mount path
        /// <summary>
        /// The three buffers before this field end at offset 768, which is a multiple of 8, so no
        /// padding comes before this 8-byte value.
        /// </summary>
        public Int64 disk_free_size;           //disk size
    
    };
    
}
