/*
 * Puts one machine, app01, on the host through Agent.SetHost and checks the agent's per-machine
 * jobs over the socket. These are totalling disk sizes, deleting snapshots by label or all backup
 * snapshots but one, reporting a running merge, and deleting the machine. Every test rewrites the
 * host state before its requests, so no test depends on what an earlier one left.
 */
using System.IO;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// Jobs on one machine of the host: disk size, snapshots and their merges, deletion.
    /// </summary>
    [Collection("agent")]
    public unsafe class VmTests
    {
        /// <summary>
        /// Uppercase id; the delete test also sends it in lowercase.
        /// </summary>
        private const string VmId = "2B7D5C11-2222-4A5B-9C3D-00000000000A";

        private static void SetHost(string disks, string snapshots, string extra = "")
        {
            // disks and snapshots go inside the vm element; extra adds host-level entries, such as
            // vhd records or jobs, after it.
            Agent.SetHost("<vm id=\"" + VmId + "\" name=\"app01\" state=\"2\" memory=\"2048\" cpus=\"2\">" + disks + snapshots + "</vm>" + extra);
        }

        [Fact]
        public void VmDiskSizeSumsTheDisksVirtualSizes()
        {
            string dir = Agent.NewDir(Path.GetTempPath());
            foreach (string name in new[] { "a.vhd", "b.vhd", "c.avhd" })
                File.WriteAllBytes(dir + name, new byte[512]);
            // The machine uses a.vhd and c.avhd. The vhd records give their sizes, and b.vhd is
            // c.avhd's parent with its own 5000.
            SetHost("<disk controller=\"5\" address=\"0\" path=\"" + dir + "a.vhd\"/><disk controller=\"6\" address=\"0\" path=\"" + dir + "c.avhd\"/>", "",
                "<vhd path=\"" + dir + "a.vhd\" type=\"3\" size=\"1000000\"/><vhd path=\"" + dir + "c.avhd\" parent=\"b.vhd\" type=\"4\" size=\"5000\"/>"
                + "<vhd path=\"" + dir + "b.vhd\" type=\"3\" size=\"5000\"/>");

            HypervFsVmGetInfoRequest request = new HypervFsVmGetInfoRequest();
            using (AgentClient client = new AgentClient())
            {
                AgentClient.Text(request.target_vm_uuid, 128, VmId);
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_GET_VM_INFO, request);
                Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
                // 1005000 is a.vhd's 1000000 plus c.avhd's 5000. Neither the parent b.vhd nor the
                // 512-byte file lengths are added.
                Assert.Equal(1005000UL, AgentClient.Body<HypervFsVmGetInfoResponse>(reply).disk_total_size);

                request = new HypervFsVmGetInfoRequest();
                // An id that no machine on the host has.
                AgentClient.Text(request.target_vm_uuid, 128, "6F1C0A2E-0000-0000-0000-000000000000");
                reply = client.Call(FsCtrlCode.FS_CTRL_GET_VM_INFO, request);
                // An unknown machine answers FS_ACK_CREATE_VM_FAILED with a zero total.
                Assert.Equal(FsAckCode.FS_ACK_CREATE_VM_FAILED, AgentClient.Ack(reply).ack_code);
                Assert.Equal(0UL, AgentClient.Body<HypervFsVmGetInfoResponse>(reply).disk_total_size);
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// S1 and S2 carry the two backup snapshot name prefixes, and S3 has a plain name. The text
        /// in parentheses is the label that the delete requests use.
        /// </summary>
        private const string Snapshots =
            "<snapshot id=\"S1\" name=\"Full Backup Snapshot - (12/1/2026 - 3:00:00 PM)\"/>"
            + "<snapshot id=\"S2\" name=\"Difference Backup Snapshot - (12/2/2026 - 3:00:00 PM)\"/>"
            + "<snapshot id=\"S3\" name=\"app01 - (12/3/2026 - 1:00:00 PM)\"/>";

        private static FsAckPacket DeleteSnapshots(int mode, string label)
        {
            // Each call opens its own connection, sends FS_CTRL_DEL_SNAPSHOT for app01 with the
            // given mode and label, and returns the ack.
            using (AgentClient client = new AgentClient())
            {
                return AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_DEL_SNAPSHOT, AgentClient.VmRequest("", mode, label, AgentClient.Vm(VmId))));
            }
        }

        [Fact]
        public void DeleteSnapshotByLabelRemovesThatSnapshotOnly()
        {
            SetHost("", Snapshots);
            // S1's label with the by-label mode removes S1 and leaves S2 and S3.
            Assert.Equal(FsAckCode.FS_ACK_OK, DeleteSnapshots((int)FsOperationType.OP_TYPE_DEL_SNAPSHOT_BY_LABEL, "12/1/2026 - 3:00:00 PM").ack_code);
            Assert.DoesNotContain("\"S1\"", Agent.Host());
            Assert.Contains("\"S2\"", Agent.Host());
            Assert.Contains("\"S3\"", Agent.Host());
        }

        [Fact]
        public void DeleteSnapshotsButLabelKeepsItAndOtherSnapshots()
        {
            SetHost("", Snapshots);
            // Mode 0 with S2's label removes the other backup snapshot, S1, and keeps S2. It also
            // leaves S3, whose name has no backup prefix.
            Assert.Equal(FsAckCode.FS_ACK_OK, DeleteSnapshots(0, "12/2/2026 - 3:00:00 PM").ack_code);
            Assert.DoesNotContain("\"S1\"", Agent.Host());
            Assert.Contains("\"S2\"", Agent.Host());
            Assert.Contains("\"S3\"", Agent.Host());

            // An empty label is rejected in this mode.
            Assert.Equal(FsAckCode.FS_ACK_ERR, DeleteSnapshots(0, "").ack_code);
        }

        [Fact]
        public void MergeStatusReportsARunningMerge()
        {
            using (AgentClient client = new AgentClient())
            {
                // The host changes while the connection stays open, so each request reads the
                // current jobs.
                SetHost("", "", "<job name=\"Merge in Progress\" status=\"Job is running\"/>");
                // No body is sent, and the answer is read as a bare FsVmDataProcessInfo rather
                // than an ack.
                FsVmDataProcessInfo info = AgentClient.As<FsVmDataProcessInfo>(client.Call(FsCtrlCode.FS_CTRL_GET_SNAPSHOT_MERGE_STATUS, null));
                Assert.Equal((int)FsAckErrCodeEx.FS_ACK_MERGE_IN_PROGRESS_ERROR, info.error_code);

                // A finished merge job answers error_code 0.
                SetHost("", "", "<job name=\"Merge in Progress\" status=\"Job completed successfully\" state=\"7\"/>");
                info = AgentClient.As<FsVmDataProcessInfo>(client.Call(FsCtrlCode.FS_CTRL_GET_SNAPSHOT_MERGE_STATUS, null));
                Assert.Equal(0, info.error_code);
            }
        }

        [Fact]
        public void DeleteVmRemovesItFromTheHost()
        {
            SetHost("", "");
            using (AgentClient client = new AgentClient())
            {
                // The id is sent in lowercase, so machine ids match regardless of case.
                FsAckPacket ack = AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_DELETE_VM, AgentClient.VmRequest("", 0, "", AgentClient.Vm(VmId.ToLower()))));
                Assert.Equal(FsAckCode.FS_ACK_OK, ack.ack_code);
                Assert.DoesNotContain(VmId, Agent.Host());

                // Deleting the same machine again answers FS_ACK_VM_NOT_FOUND.
                ack = AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_DELETE_VM, AgentClient.VmRequest("", 0, "", AgentClient.Vm(VmId))));
                Assert.Equal(FsAckCode.FS_ACK_VM_NOT_FOUND, ack.ack_code);
            }
        }
    }
}
