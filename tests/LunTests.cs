/*
 * Exercises FC LUN mount, check and unmount, and the backup point file commands, through
 * AgentClient. The SAN is described by FcSan.xml, written into Agent.Dir before the calls. Folders
 * are given relative to Agent.MountBase and named from m_point, so tests do not share them. The
 * backup point commands take a raw FsVmBackupConfigInfo built by Config and work on files under
 * m_point + "/vm1".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// The FC LUN jobs against the SAN of the device stand-in, and the backup point files under
    /// the lan-free mount folder.
    /// </summary>
    [Collection("agent")]
    public unsafe class LunTests
    {
        /// <summary>
        /// "pt" plus 8 random hex characters, fixed for one test instance.
        /// </summary>
        private readonly string m_point = "pt" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Fills a mount request: the relative folder in a 512-byte field, the LUN number, the
        /// format flag, and target "T1", the only target in FcSan.xml.
        /// </summary>
        private static FsVmMountLunInfoRequest Lun(string dir, int lun, int format = 0)
        {
            FsVmMountLunInfoRequest request = new FsVmMountLunInfoRequest { mount_lun_number = lun, need_format = format };
            AgentClient.Text(request.relative_mount_dir, 512, dir);
            AgentClient.Text(request.target_name, 128, "T1");
            return request;
        }

        private static FsAckPacket Ack(AgentClient client, FsCtrlCode code, object request)
        {
            return AgentClient.Ack(client.Call(code, request));
        }

        [Fact]
        public void FcTargetMountCheckAndUnmount()
        {
            // Longer than 128 bytes, so the whole 512-byte folder field is read.
            string point = m_point + new string('x', 150);
            // One target, T1, with LUNs 3 and 4; its wwn and adapter are what the adapter query
            // must return.
            File.WriteAllText(Agent.Dir + "FcSan.xml", "<san wwn=\"20:00:00:25:b5:aa:00:01\" adapter=\"QLE2562\"><target name=\"T1\"><lun number=\"3\"/><lun number=\"4\"/></target></san>");
            Directory.CreateDirectory(Agent.MountBase + point);
            // A file that is already there shows whether mounting with format set clears the
            // folder.
            File.WriteAllText(Agent.MountBase + point + "/old.vhd", "old");
            using (AgentClient client = new AgentClient())
            {
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_GET_available_AGENT_FC_TARGET, null);
                FsVmAgentAdapterResponse adapter = AgentClient.Body<FsVmAgentAdapterResponse>(reply);
                // The wwn is returned in the target_name field.
                Assert.Equal("20:00:00:25:b5:aa:00:01", AgentClient.Text(adapter.target_name, 128));
                Assert.Equal("QLE2562", AgentClient.Text(adapter.adapter_name, 128));

                // LUN 3 is mounted with format set, which removes old.vhd.
                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_MOUNT_FC_LUN, Lun(point, 3, 1)).ack_code);
                Assert.False(File.Exists(Agent.MountBase + point + "/old.vhd"));
                // A path below the mount folder still counts as mounted.
                FsAckPacket check = Ack(client, FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED, Lun(point + "\\vm1", 3));
                Assert.Equal((int)FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED, check.ctrl_code);
                Assert.Equal(FsAckCode.FS_ACK_OK, check.ack_code);
                // LUN 4 is on the SAN but not mounted here; LUN 9 is not on the SAN at all, so
                // mounting it fails.
                Assert.Equal(FsAckCode.FS_ACK_ERR, Ack(client, FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED, Lun(point, 4)).ack_code);
                Assert.Equal(FsAckCode.FS_ACK_ERR, Ack(client, FsCtrlCode.FS_CTRL_MOUNT_FC_LUN, Lun(point, 9)).ack_code);

                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_UMOUNT_FC_LUN, Lun(point, 3)).ack_code);
                Assert.Equal(FsAckCode.FS_ACK_ERR, Ack(client, FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED, Lun(point, 3)).ack_code);
                // After an unmount, both the check and a second unmount fail.
                Assert.Equal(FsAckCode.FS_ACK_ERR, Ack(client, FsCtrlCode.FS_CTRL_UMOUNT_FC_LUN, Lun(point, 3)).ack_code);
            }
            // The mount folder is left in place after the unmount, so the test deletes it.
            Directory.Delete(Agent.MountBase + point, true);
        }

        [Fact]
        public void AFolderOutsideTheMountBaseIsRefused()
        {
            using (AgentClient client = new AgentClient())
            {
                // A relative folder that climbs out of the mount base is refused with -1, and
                // nothing is created two levels up.
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_MOUNT_FC_LUN, Lun("..\\..\\" + m_point, 3));
                Assert.Equal(FsAckCode.FS_ACK_ERR, AgentClient.Ack(reply).ack_code);
                Assert.Equal(-1, AgentClient.Body<FsVmMountLunInfoResponse>(reply).ret_error_code);
                Assert.False(Directory.Exists(Agent.MountBase + "../../" + m_point));
            }
        }

        /// <summary>
        /// An FsVmBackupConfigInfo as bytes: the struct is near 1 MB, too big for a test's stack.
        /// </summary>
        private byte[] Config(string file, string data = "")
        {
            // The layout is: folder at offset 0, file name at 256, data at 384, and the data's
            // byte count as an Int32 at 384 + 1047000.
            byte[] config = new byte[Marshal.SizeOf(typeof(FsVmBackupConfigInfo))];
            Encoding.ASCII.GetBytes(m_point + "/vm1").CopyTo(config, 0);
            Encoding.ASCII.GetBytes(file).CopyTo(config, 256);
            Encoding.ASCII.GetBytes(data).CopyTo(config, 384);
            BitConverter.GetBytes(data.Length).CopyTo(config, 384 + 1047000);
            return config;
        }

        /// <summary>
        /// The expected parse of this text: compress_format null_value reads as 1,
        /// full_storage_path null_value reads as empty, and snap_label lands in _lun_path.
        /// </summary>
        private const string Point = "<BackupPointInfo><bk_timestamp>1765700000</bk_timestamp><task_id>42</task_id><bk_type>1</bk_type>"
            + "<compress_format>null_value</compress_format><vm_uuid>7A1E3F00-3333-4A5B-9C3D-0000000000B1</vm_uuid><vm_name>web01</vm_name>"
            + "<full_storage_path>null_value</full_storage_path><snap_label>12/1/2026 - 3:00:00 PM</snap_label><BackupFinishFlag>1</BackupFinishFlag></BackupPointInfo>";

        [Fact]
        public void BackupPointFilesAreWrittenReadParsedSizedCheckedAndDeleted()
        {
            string folder = Agent.MountBase + m_point + "/vm1/";
            Directory.CreateDirectory(folder);
            using (AgentClient client = new AgentClient())
            {
                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_WRITE_CONFIG_FILE, Config("point.xml", "first")).ack_code);
                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_WRITE_CONFIG_FILE, Config("point.xml", Point)).ack_code);
                // Writing again moves the old content to the name with "back" appended.
                Assert.Equal("first", File.ReadAllText(folder + "point.xmlback"));
                // Removing the copy keeps it out of the size total checked later.
                File.Delete(folder + "point.xmlback");

                byte[] read = client.Call(FsCtrlCode.FS_CTRL_READ_CONFIG_FILE, Config("point.xml"));
                // The read reply has an 8-byte header followed by the same layout, so the length
                // sits at 8 + 384 + 1047000.
                Assert.Equal(Point.Length, BitConverter.ToInt32(read, 8 + 384 + 1047000));
                // Reading one byte past the text and trimming NULs shows that nothing follows it.
                Assert.Equal(Point, Encoding.ASCII.GetString(read, 8 + 384, Point.Length + 1).TrimEnd('\0'));

                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_INFO, Config("point.xml"));
                Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
                FsVmBackupPointInfo info = AgentClient.Body<FsVmBackupPointInfo>(reply);
                Assert.Equal(1765700000L, info._bk_timestamp);
                Assert.Equal(42, info._task_id);
                Assert.Equal(1, info._compress_format);
                Assert.Equal(1, info._finish_flag);
                Assert.Equal("web01", AgentClient.Text(info._vm_name, 128));
                Assert.Equal("", AgentClient.Text(info._full_storage_path, 256));
                Assert.Equal("12/1/2026 - 3:00:00 PM", AgentClient.Text(info._lun_path, 256));
                // A point file that does not exist gives SELECT_DIR_NOT_EXIST.
                Assert.Equal(FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST, AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_INFO, Config("none.xml"))).ack_code);

                // With only point.xml in the folder, the check reports SELECT_DIR_NOT_EXIST; once
                // a disk file is added, it reports OK.
                Assert.Equal(FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST, Ack(client, FsCtrlCode.FS_CTRL_CHECK_BACKUPPOINT_EXIST, Config("")).ack_code);
                File.WriteAllBytes(folder + "d1.vhd", new byte[1000]);
                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_CHECK_BACKUPPOINT_EXIST, Config("")).ack_code);

                info = AgentClient.Body<FsVmBackupPointInfo>(client.Call(FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_SIZE, Config("")));
                // The size is the sum of the folder's files: 1000 bytes of disk plus the ASCII
                // point file.
                Assert.Equal(1000L + Point.Length, info._vm_size);

                FsVmDelPointRequest delete = new FsVmDelPointRequest();
                // Deleting by m_point removes the whole mount folder, vm1 included.
                AgentClient.Text(delete.storage_path, 1024, m_point);
                Assert.Equal(FsAckCode.FS_ACK_OK, Ack(client, FsCtrlCode.FS_CTRL_DEL_BACKUPPOINT, delete).ack_code);
                Assert.False(Directory.Exists(Agent.MountBase + m_point));
            }
        }
    }
}
