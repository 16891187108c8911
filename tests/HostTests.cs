/*
 * Checks the agent's host-level commands through AgentClient: authentication, the VM scan, free
 * space of a storage path, the host disk list, the basic agent info, and the management-server
 * requests. The shared Agent fixture of the "agent" collection is injected, and its recorded acks
 * are checked for the commands sent before and after authentication. Replies that carry lists hold
 * a native pointer, and the tests walk the records with Marshal.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HyperVBackup;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// Host authentication, the scans of the host, and the management-server checks.
    /// </summary>
    [Collection("agent")]
    public unsafe class HostTests
    {
        /// <summary>
        /// The collection fixture, shared by every test class in the "agent" collection.
        /// </summary>
        private readonly Agent m_agent;

        public HostTests(Agent agent)
        {
            m_agent = agent;
        }

        [Fact]
        public void CommandsWaitForAnAcceptedAuthentication()
        {
            // The fixture's ack from before authentication must show a DELETE_VM command refused
            // with AUTH_FAILED.
            Assert.Equal(FsAckCode.FS_ACK_AUTH_FAILED, m_agent.BeforeAuthentication.ack_code);
            Assert.Equal((int)FsCtrlCode.FS_CTRL_DELETE_VM, m_agent.BeforeAuthentication.ctrl_code);
            Assert.Equal(FsAckCode.FS_ACK_OK, m_agent.Authentication.ack_code);

            // User and password go into 20-byte fields; a further authentication on a new
            // connection is also expected to succeed.
            FsHostAuthenticationRequest request = new FsHostAuthenticationRequest();
            AgentClient.Text(request.usrname, 20, "administrator");
            AgentClient.Text(request.password, 20, "secret");
            using (AgentClient client = new AgentClient())
            {
                FsAckPacket ack = AgentClient.Ack(client.Call(FsCtrlCode.FS_CTRL_HOST_AUTHENCATION, request));
                Assert.Equal(FsAckCode.FS_ACK_OK, ack.ack_code);
            }
        }

        [Fact]
        public void ScanVmsListsEveryGuestOnce()
        {
            Agent.SetHost("<vm id=\"6F1C0A2E-1111-4A5B-9C3D-000000000001\" name=\"web01\" state=\"2\"/>"
                + "<vm id=\"6F1C0A2E-1111-4A5B-9C3D-000000000002\" name=\"db01\" state=\"3\"/>");
            using (AgentClient client = new AgentClient())
            {
                // The scan takes no request body.
                FsVmScanVmsResponse response = AgentClient.Body<FsVmScanVmsResponse>(client.Call(FsCtrlCode.FS_CTRL_SCAN_VMS, null));
                Assert.Equal(2, response.vm_list.vm_count);
                int size = Marshal.SizeOf(typeof(FsVmInfo3));
                // vm_info_list points at FsVmInfo3 records laid out back to back, so the second
                // one starts one marshalled struct size past the first.
                FsVmInfo3 second = (FsVmInfo3)Marshal.PtrToStructure((IntPtr)(response.vm_list.vm_info_list + size), typeof(FsVmInfo3));
                Assert.Equal("6F1C0A2E-1111-4A5B-9C3D-000000000002", AgentClient.Text(second.vm_uuid, 40));
                Assert.Equal("db01", AgentClient.Text(second.vm_name, 128));
                Assert.Equal(3, second.vm_state);
            }
        }

        /// <summary>
        /// Sends FS_CTRL_SCAN_DS with the path inside a VmRequest. The reply's retlen carries the
        /// free bytes, and error_code is nonzero on failure.
        /// </summary>
        private static FsVmDataProcessInfo FreeSpace(string path)
        {
            using (AgentClient client = new AgentClient())
            {
                return AgentClient.As<FsVmDataProcessInfo>(client.Call(FsCtrlCode.FS_CTRL_SCAN_DS, AgentClient.VmRequest("", 0, path)));
            }
        }

        [Fact]
        public void FreeSpaceOfAStoragePathIsThatOfItsVolume()
        {
            FsVmDataProcessInfo info = FreeSpace(Agent.Dir);
            Assert.Equal(0, info.error_code);
            long free = new DriveInfo("/").AvailableFreeSpace;
            // The agent's figure must be within 1 GB of the root volume's free space, which allows
            // for other writes between the two readings.
            Assert.InRange((long)info.retlen, free - (1L << 30), free + (1L << 30));

            // A drive-letter path that does not exist here gives error_code 1.
            Assert.Equal(1, FreeSpace(@"Z:\backup").error_code);
        }

        [Fact]
        public void HostDiskListHoldsTheFixedDrives()
        {
            // The agent must report the same number of fixed drives as DriveInfo, with the first
            // one under the same name.
            DriveInfo[] fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).ToArray();
            using (AgentClient client = new AgentClient())
            {
                FsGetHostDiskInfoListResponse response = AgentClient.Body<FsGetHostDiskInfoListResponse>(client.Call(FsCtrlCode.FS_CTRL_GET_HOST_DISK_INFO, null));
                Assert.Equal(fixedDrives.Length, response.disk_list.disk_count);
                FsDiskInfo first = (FsDiskInfo)Marshal.PtrToStructure((IntPtr)response.disk_list.disk_info_list, typeof(FsDiskInfo));
                Assert.Equal(fixedDrives[0].Name, AgentClient.Text(first.name, 40));
                // The space is sent as text in a 40-byte field and must parse to a positive
                // number.
                Assert.InRange(long.Parse(AgentClient.Text(first.space, 40)), 1, long.MaxValue);
            }
        }

        [Fact]
        public void AgentBasicInfoNamesThisMachine()
        {
            using (AgentClient client = new AgentClient())
            {
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_GET_AGENT_BASIC_INFO, null);
                Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
                FsSCVMMScanResponse response = AgentClient.Body<FsSCVMMScanResponse>(reply);
                // Only the first scan_result_len bytes of result_json_data hold JSON.
                JObject info = JObject.Parse(System.Text.Encoding.UTF8.GetString(response.result_json_data, 0, response.scan_result_len));
                Assert.Equal(Environment.MachineName, (string)info["computer_name"]);
                Assert.False(string.IsNullOrEmpty((string)info["os_version_str"]));
            }
        }

        [Fact]
        public void ManagementServerChecksAnswerUnsupported()
        {
            using (AgentClient client = new AgentClient())
            {
                // This check is acked as an error, but its body still sets is_scvmm_enable to 1.
                byte[] reply = client.Call(FsCtrlCode.FS_CTRL_CHECK_SCVMM_NODE, new FsSCEnableRequest());
                Assert.Equal(FsAckCode.FS_ACK_ERR, AgentClient.Ack(reply).ack_code);
                Assert.Equal(1, AgentClient.Body<FsSCEnableResponse>(reply).is_scvmm_enable);

                foreach (FsCtrlCode code in new[] { FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_HOST, FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_VM, FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_CLUSTER })
                {
                    reply = client.Call(code, null);
                    // The ack echoes the request's control code.
                    Assert.Equal((int)code, AgentClient.Ack(reply).ctrl_code);
                    Assert.Equal(FsAckCode.FS_ACK_ERR, AgentClient.Ack(reply).ack_code);
                    Assert.Equal((int)FsAckErrCodeEx.FS_ACK_NODE_UNSUPPORT_ERROR, AgentClient.Body<FsSCVMMScanResponse>(reply).ret_error_code);
                }
            }
        }
    }
}
