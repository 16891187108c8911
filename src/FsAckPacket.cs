/*
 * Reply pairing an acknowledgement result with the control code it answers.
 */
namespace HyperVBackup
{
    struct FsAckPacket
    {
        public FsAckCode ack_code;
        public int ctrl_code;
    }
}
