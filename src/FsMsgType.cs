/*
 * Packet kinds with implicit values: handshake 0, control 1, acknowledgement 2.
 */
namespace HyperVBackup
{
    enum FsMsgType
    {
        FS_MT_HANDSHAKE,
        FS_MT_CONTRL,
        FS_MT_ACK,
    }
}
