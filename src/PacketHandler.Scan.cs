/*
 * Answers two scan requests with fixed-size reply packets: one lists the guest machines that WMI
 * reports on this host, and the other lists the host's fixed drives with their free space. Each
 * handler marshals one struct per item and writes it at offset count*size inside a buffer of the
 * response. It stops before the next struct would pass that buffer's limit, then stores the count.
 * It then passes the response, with an OK ack, to GetSendBytes and returns the bytes that call
 * builds.
 */
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace HyperVBackup
{
    /// <summary>
    /// The scans of this host: its virtual machines and its fixed drives.
    /// </summary>
    partial class PacketHandler
    {
        /// <summary>
        /// One FsVmInfo3 (uuid, name, state) per guest machine, packed one after another in
        /// vm_info_list.
        /// </summary>
        private unsafe byte[] OnScanVM()
        {
            FsVmScanVmsResponse stScanResponse = new FsVmScanVmsResponse();
            int size = Marshal.SizeOf(typeof(FsVmInfo3));
            int count = 0;

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(SystemService.GetInstance().GetManagementScope(), new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE Caption='Virtual Machine'"));
            foreach (ManagementObject vm in searcher.Get())
            {
                // The limit is checked before each write. With a struct size of 300 and a limit of
                // 1000, only three machines (900 bytes) fit, and later machines are dropped
                // without an error.
                if ((count + 1) * size > MAX_VMINFO_SIZE)
                    break;
                FsVmInfo3 vmInfo = new FsVmInfo3();
                CommonUtil2.strtobytes((char*)vmInfo.vm_uuid, 40, (string)vm["Name"]);
                CommonUtil2.bytecpy_s(vmInfo.vm_name, 128, Encoding.Default.GetBytes((string)vm["ElementName"]));
                // The boxed WMI value is unboxed straight to ushort, so a value boxed as any other
                // type throws InvalidCastException.
                vmInfo.vm_state = (ushort)vm["EnabledState"];
                CommonUtil2.bytecpy_s(stScanResponse.vm_list.vm_info_list + count * size, size, ByteConvertHelper.Object2Bytes(vmInfo));
                count++;
            }
            searcher.Dispose();
            stScanResponse.vm_list.vm_count = count;

            FsAckPacket stAckPact;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_SCAN_VMS;
            byte[] byteAck = GetSendBytes(stScanResponse, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_SCAN_VMS, vm count:{0}.", count));
            return byteAck;
        }

        /// <summary>
        /// One FsDiskInfo (name, free bytes as text) per fixed drive, found as
        /// HVBConfig.GetRestoreDir finds them.
        /// </summary>
        private unsafe byte[] OnGetHostDiskInfoList()
        {
            FsGetHostDiskInfoListResponse stDiskResponse = new FsGetHostDiskInfoListResponse();
            int size = Marshal.SizeOf(typeof(FsDiskInfo));
            int count = 0;

            foreach (DriveInfo disk in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not fixed are skipped. Once the packed list would pass 100
                    // KB, later fixed drives are skipped as well, although the loop still reads
                    // every drive.
                    if (disk.DriveType != DriveType.Fixed || (count + 1) * size > 100 * 1024)
                        continue;
                    FsDiskInfo diskInfo = new FsDiskInfo();
                    CommonUtil2.strtobytes((char*)diskInfo.name, 40, disk.Name);
                    // Free space is sent as decimal text, not as a number: 52428800 free bytes
                    // become the characters "52428800".
                    CommonUtil2.strtobytes((char*)diskInfo.space, 40, disk.TotalFreeSpace.ToString());
                    CommonUtil2.bytecpy_s(stDiskResponse.disk_list.disk_info_list + count * size, size, ByteConvertHelper.Object2Bytes(diskInfo));
                    count++;
                }
                catch (Exception)
                {
                    // A drive that throws, such as one whose free space cannot be read, is left
                    // out without advancing count, so the structs stay packed with no gaps.
                    continue;
                }
            }
            stDiskResponse.disk_list.disk_count = count;

            FsAckPacket stAckPact;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_HOST_DISK_INFO;
            byte[] byteAck = GetSendBytes(stDiskResponse, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_HOST_DISK_INFO, disk count:{0}.", count));
            return byteAck;
        }
    }
}
