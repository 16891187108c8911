/*
 * Fixed 120-byte packet header. Pack = 1 removes all padding, so the fields simply add up: 40 + 8
 * + 4 + 4 + 4 + 4×1 + 40 + 4 + 4 + 4 + 4, with msg_type stored as a 4-byte int.
 */
using System.Runtime.InteropServices;

namespace HyperVBackup
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    unsafe struct FsPacketHeader
    {
        public fixed byte uuid_msg[40];
        public ulong sequence_num;
        public uint magic_num;
        public int body_lenPacket;

        public uint module_version;
        public byte module_type;

        public byte source;
        public byte destination;
        public byte _reserved1;

        public fixed byte uuid_client[40];

        public int _reserved2;
        public int body_lenModule;

        public FsMsgType msg_type;
        public int len;
    }
}
