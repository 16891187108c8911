/*
 * Request head holding the control code and the length of the request body.
 */
namespace HyperVBackup
{
    struct FsControlPacket
    {
        public FsCtrlCode ctrl_code;
        public int body_length;
    }
}
