/*
 * Runs the agent's backup commands through AgentClient against a host that Agent.SetHost describes
 * in XML, whose disks are files the test writes into its own temp folder. Each test builds the
 * host, starts a task under a fresh GUID, and polls progress with Agent.WaitFor until the task
 * reaches a final status. It then checks what the task left behind: snapshot names on the host,
 * the file list, the streamed config and disk bytes, or, in lan-free mode, the files under
 * Agent.MountBase. Every test ends by deleting its temp folder, and lan-free tests also delete the
 * mount folder they used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// Network and lan-free backups of a host machine whose disks are real files.
    /// </summary>
    [Collection("agent")]
    public unsafe class BackupTests
    {
        /// <summary>
        /// Upper-case id of the one guest. The network test sends it lower-cased, yet still expects
        /// the config file to be named with this exact casing.
        /// </summary>
        private const string VmId = "7A1E3F00-3333-4A5B-9C3D-0000000000B1";
        /// <summary>
        /// xunit builds a new instance for every test, so each test gets its own folder. File names
        /// are appended to it by plain concatenation.
        /// </summary>
        private readonly string m_dir = Agent.NewDir(Path.GetTempPath());

        /// <summary>
        /// web01 with a 3 MB disk on IDE and a small one, whose name has a space, at SCSI address 1.
        /// </summary>
        private void SetHost(long bigDisk = 3 * 1024 * 1024 + 123)
        {
            // Random in the first quarter of every 4 KB and repeating elsewhere; the big disk of
            // the cancel test is sparse.
            Random random = new Random(7);
            // The array is filled only when the disk is under 1 GB; for the cancel test's 1 GB
            // disk it stays empty. With the default size it holds 3 * 1048576 + 123 = 3145851
            // bytes.
            byte[] content = new byte[bigDisk < (1L << 30) ? bigDisk : 0];
            for (int i = 0; i < content.Length; i++)
                content[i] = (byte)(i % 4096 < 1024 ? random.Next(256) : i % 7);
            using (FileStream file = File.Create(m_dir + "d1.vhd"))
            {
                file.Write(content, 0, content.Length);
                // When the array matches the length this changes nothing; when it is empty, the
                // file is extended with zeros to the full size.
                file.SetLength(bigDisk);
            }
            // 100000 bytes where byte i is i * 31 truncated to a byte. The space in the name is
            // expected to come back as an underscore in the network file list.
            File.WriteAllBytes(m_dir + "data disk.vhd", Enumerable.Range(0, 100000).Select(i => (byte)(i * 31)).ToArray());
            // The memory size, the NIC's MAC, its static flag and its switch id given here are
            // what the network test later finds in the streamed config.
            Agent.SetHost("<switch id=\"SW1\" name=\"External\"/><vm id=\"" + VmId + "\" name=\"web01\" state=\"2\" memory=\"1024\" cpus=\"2\">"
                + "<disk controller=\"5\" address=\"0\" path=\"" + m_dir + "d1.vhd\"/><disk controller=\"6\" address=\"1\" path=\"" + m_dir + "data disk.vhd\"/>"
                + "<nic mac=\"00155D000001\" static=\"true\" name=\"Network Adapter\" switch=\"SW1\"/></vm>");
        }

        /// <summary>
        /// Sends FS_CTRL_BACKUP with the given task id and mode (the tests use 0 for network and 1
        /// for lan-free) and a fixed store URL. It asserts an OK ack before decoding the body, so a
        /// refused request fails here.
        /// </summary>
        private static FsVmBackupResponse Backup(AgentClient client, string task, int mode, FsVmInfo vm)
        {
            byte[] reply = client.Call(FsCtrlCode.FS_CTRL_BACKUP, AgentClient.VmRequest(task, mode, "http://fs/store/", vm));
            Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
            return AgentClient.Body<FsVmBackupResponse>(reply);
        }

        [Fact]
        public void NetworkBackupSnapshotsAndStreamsConfigAndDisks()
        {
            SetHost();
            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                // The lower-cased id checks that the agent matches VM ids without regard to case.
                FsVmBackupResponse response = Backup(client, task, 0, AgentClient.Vm(VmId.ToLower(), storagePath: "web01/"));
                // The immediate reply only queues the task; the backup itself runs afterwards, so
                // the test polls for completion.
                Assert.Equal((int)FsTaskStatus.FS_TS_WAITTING, response.task_info.task_status);
                Agent.WaitFor(() => client.Progress(task).task_status == (int)FsTaskStatus.FS_TS_FINISH);

                FsVmTaskInfo progress = client.Progress(task);
                // Once the task has finished, the 40-byte current_disk field holds the snapshot's
                // time label, which is reused to find the snapshot on the host.
                string time = AgentClient.Text(progress.task_progress.current_disk, 40);
                Assert.Matches(@"^\d+/\d+/\d{4} - \d+:\d\d:\d\d [AP]M$", time);
                Assert.Contains("name=\"Full Backup Snapshot - (" + time + ")\"", Agent.Host());
                // The sum of both disk sizes: 3145851 + 100000 = 3245851.
                Assert.Equal(3 * 1024 * 1024 + 123 + 100000UL, progress.task_progress.total_size);
                Assert.True(File.Exists(Agent.Dir + VmId + "_vmconfig.xml"));

                // Spaces become underscores in listed names, and the third call finds no more
                // files.
                Assert.Equal(new[] { "d1.vhd", "data_disk.vhd", null }, Files(client, task));

                // Each read is two steps: Reply returns an info header whose retlen gives the
                // length, then exactly that many raw bytes follow on the connection.
                client.Send(FsCtrlCode.FS_CTRL_GET_DATA, AgentClient.Data(task, FsDataOperation.FS_READ_XML));
                FsVmDataProcessInfo info = AgentClient.As<FsVmDataProcessInfo>(client.Reply());
                byte[] streamed = client.Read((int)info.retlen);
                Assert.Equal(File.ReadAllBytes(Agent.Dir + VmId + "_vmconfig.xml"), streamed);
                string config = System.Text.Encoding.UTF8.GetString(streamed);
                Assert.Contains("<mem_size>1024</mem_size>", config);
                Assert.Contains("controller_type=\"6\" address=\"1\">", config);
                Assert.Contains("mac=\"00155D000001\" staticmac=\"True\" elementname=\"Network Adapter\" connection=\"SW1\"", config);

                // Reading from offset 1000 of a 100000-byte disk returns the remaining 99000
                // bytes.
                client.Send(FsCtrlCode.FS_CTRL_GET_DATA, AgentClient.Data(task, FsDataOperation.FS_READ_DATA, "data_disk.vhd", 1000));
                info = AgentClient.As<FsVmDataProcessInfo>(client.Reply());
                Assert.Equal(99000UL, info.retlen);
                Assert.Equal(File.ReadAllBytes(m_dir + "data disk.vhd").Skip(1000).ToArray(), client.Read(99000));

                // A disk name that the VM does not have is reported in the info header's
                // error_code.
                client.Send(FsCtrlCode.FS_CTRL_GET_DATA, AgentClient.Data(task, FsDataOperation.FS_READ_DATA, "other.vhd"));
                Assert.Equal((int)FsAckErrCodeEx.FS_ACK_NO_VHD_ERROR, AgentClient.As<FsVmDataProcessInfo>(client.Reply()).error_code);

                // With the host emptied, reading the config of a finished task fails with a VM
                // scan error, so the VM is looked up again for this read.
                Agent.SetHost("");
                client.Send(FsCtrlCode.FS_CTRL_GET_DATA, AgentClient.Data(task, FsDataOperation.FS_READ_XML));
                Assert.Equal((int)FsAckErrCodeEx.FS_ACK_SCAN_VM_ERROR, AgentClient.As<FsVmDataProcessInfo>(client.Reply()).error_code);
            }
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Each FS_CTRL_GET_FILES call on the same task returns the next file; find == 1 marks a
        /// real entry, and anything else becomes null. Three calls cover two disks plus the end of
        /// the list.
        /// </summary>
        private static string[] Files(AgentClient client, string task)
        {
            string[] files = new string[3];
            for (int i = 0; i < 3; i++)
            {
                FsVmFileInfo file = AgentClient.As<FsVmFileInfo>(client.Call(FsCtrlCode.FS_CTRL_GET_FILES, AgentClient.Data(task, 0)));
                files[i] = file.find == 1 ? AgentClient.Text(file.file_path, 256) : null;
            }
            return files;
        }

        [Fact]
        public void DifferenceBackupCarriesTheDisksNewSinceItsFullBackup()
        {
            SetHost();
            using (AgentClient client = new AgentClient())
            {
                string full = Guid.NewGuid().ToString();
                Backup(client, full, 0, AgentClient.Vm(VmId));
                Agent.WaitFor(() => client.Progress(full).task_status == (int)FsTaskStatus.FS_TS_FINISH);
                FsVmTaskInfo progress = client.Progress(full);
                string label = AgentClient.Text(progress.task_progress.current_disk, 40);
                // Snapshot labels resolve to seconds, so waiting over a second gives the
                // difference snapshot a label distinct from the full one.
                Thread.Sleep(1100);

                FsVmInfo vm = AgentClient.Vm(VmId);
                // A chain length of 1 plus the full backup's label asks for a difference backup
                // based on that snapshot.
                vm.link_length = 1;
                AgentClient.Text(vm.last_link_name, 256, label);
                string diff = Guid.NewGuid().ToString();
                Backup(client, diff, 0, vm);
                Agent.WaitFor(() => client.Progress(diff).task_status == (int)FsTaskStatus.FS_TS_FINISH);
                string[] files = Files(client, diff);
                // Difference disks are named after the base disk plus a 36-character id, with an
                // .avhd extension.
                Assert.Matches("^d1_[0-9A-F-]{36}\\.avhd$", files[0]);
                Assert.Matches("^data_disk_[0-9A-F-]{36}\\.avhd$", files[1]);
                Assert.Null(files[2]);
                Assert.Contains("Difference Backup Snapshot - (", Agent.Host());

                // No snapshot has this label, so the backup is still acked OK, but the task ends
                // with an error code in its progress.
                AgentClient.Text(vm.last_link_name, 256, "1/1/2000 - 1:00:00 AM");
                string broken = Guid.NewGuid().ToString();
                Backup(client, broken, 0, vm);
                Agent.WaitFor(() => client.Progress(broken).task_status == (int)FsTaskStatus.FS_TS_ERROR);
                Assert.Equal((int)FsErrorCode.FS_ERR_NO_VALID_SNAP_CHAIN, client.Progress(broken).error_code);
            }
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void BackupOfAnUnknownVmIsRefused()
        {
            SetHost();
            using (AgentClient client = new AgentClient())
            {
                // An unknown VM is refused at once in the ack, before any task runs.
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_BACKUP, AgentClient.VmRequest(Guid.NewGuid().ToString(), 0, "", AgentClient.Vm(Guid.NewGuid().ToString())));
                Assert.Equal(FsAckCode.FS_ACK_VM_NOT_FOUND, AgentClient.Ack(reply).ack_code);
            }
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Decompresses with the lzop tool, which must be on the PATH. It requires exit code 0,
        /// returns the output bytes and deletes the temporary output file.
        /// </summary>
        private static byte[] Unlzop(string file)
        {
            string output = file + ".out";
            Process lzop = Process.Start(new ProcessStartInfo("lzop", "-d -f -o \"" + output + "\" \"" + file + "\"") { UseShellExecute = false });
            lzop.WaitForExit();
            Assert.Equal(0, lzop.ExitCode);
            byte[] bytes = File.ReadAllBytes(output);
            File.Delete(output);
            return bytes;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void LanFreeBackupWritesDisksAndConfigToTheMountFolder(int compressMode)
        {
            // Only COMPRESS_WITH_LZOP output is decompressed before comparing; the other mode's
            // files are compared as written.
            FsCompressMode compress = (FsCompressMode)compressMode;
            // A multiple of the 2 MB read size, so the lzop stream ends on a zero-length read.
            SetHost(4 * 1024 * 1024);
            string task = Guid.NewGuid().ToString();
            // "lf" plus the first 8 characters of the task id keeps each run's mount folder
            // separate.
            string point = "lf" + task.Substring(0, 8);
            using (AgentClient client = new AgentClient())
            {
                // The backslashed recoverPath shows up below as a forward-slashed folder under
                // Agent.MountBase.
                Backup(client, task, 1, AgentClient.Vm(VmId, recoverPath: point + "\\web01\\", compress: (int)compress));
                // Polls until progress reports no error, then requires the finished status.
                Agent.WaitFor(() => client.Progress(task).error_code == 0);
                Assert.Equal((int)FsTaskStatus.FS_TS_FINISH, client.Progress(task).task_status);
            }

            string target = Agent.MountBase + point + "/web01/";
            // In lan-free mode the config is written as vmconfig.xml in the target folder, without
            // the VM id prefix used in network mode.
            Assert.Contains("<name>web01</name>", File.ReadAllText(target + "vmconfig.xml"));
            foreach (string disk in new[] { "d1.vhd", "data disk.vhd" })
            {
                byte[] written = compress == FsCompressMode.COMPRESS_WITH_LZOP ? Unlzop(target + disk) : File.ReadAllBytes(target + disk);
                Assert.Equal(File.ReadAllBytes(m_dir + disk), written);
            }
            Directory.Delete(Agent.MountBase + point, true);
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void CancelStopsARunningLanFreeCopy()
        {
            // A 1 GB sparse disk keeps the compressed copy running long enough for a cancel to
            // arrive mid-copy.
            SetHost(1L << 30);
            string task = Guid.NewGuid().ToString();
            string point = "lf" + task.Substring(0, 8);
            using (AgentClient client = new AgentClient())
            {
                Backup(client, task, 1, AgentClient.Vm(VmId, recoverPath: point + "\\web01\\", compress: (int)FsCompressMode.COMPRESS_WITH_LZOP));
                // Waits for the first copied bytes, so the cancel hits a running copy rather than
                // a queued one.
                Agent.WaitFor(() => client.Progress(task).task_progress.completed_size > 0);

                FsAckPacket ack = AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_CANCEL_TASK, AgentClient.Task(task)));
                Assert.Equal(FsAckCode.FS_ACK_OK, ack.ack_code);
                // Cancelling removes the partly written VM folder; its disappearance marks the
                // cancel as done.
                Agent.WaitFor(() => !Directory.Exists(Agent.MountBase + point + "/web01"));
                FsVmTaskInfo progress = client.Progress(task);
                Assert.Equal((int)FsTaskStatus.FS_TS_CANCELED, progress.task_status);
                // The count must be at least 1 and below 1 GB, which shows the copy stopped
                // partway.
                Assert.InRange((long)progress.task_progress.completed_size, 1, (1L << 30) - 1);

                // An unknown task id is refused with TASK_NOT_FOUND on cancel, and a progress
                // query for one reports OBJECT_NOT_FOUND in error_code.
                ack = AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_CANCEL_TASK, AgentClient.Task(Guid.NewGuid().ToString())));
                Assert.Equal(FsAckCode.FS_ACK_TASK_NOT_FOUND, ack.ack_code);
                Assert.Equal((int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR, client.Progress(Guid.NewGuid().ToString()).error_code);
            }
            // Only the web01 subfolder was removed by the cancel, so the mount folder itself is
            // still there to delete.
            Directory.Delete(Agent.MountBase + point, true);
            Directory.Delete(m_dir, true);
        }
    }
}
