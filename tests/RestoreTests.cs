/*
 * Drives the agent through whole restores over its socket protocol, then checks the disk folders
 * and the host afterwards. Each test sets the host state and opens an AgentClient. It registers
 * the task with FS_CTRL_RECOVERY through Recover, which returns the restore's uuid. Network
 * restores then stream the config and disks through Upload. Every test finally starts the task
 * through StartAndWait, which polls until the task leaves its transfer states. Results are read
 * from the files on disk and from the host's vm element found by HostVm, and the fixed byte arrays
 * give every disk a known length and content to compare against.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HyperVBackup;
using Xunit;

namespace HVBackup.Tests
{
    /// <summary>
    /// Restores over the network, from a lan-free point and from a mounted point.
    /// </summary>
    [Collection("agent")]
    public unsafe class RestoreTests
    {
        /// <summary>
        /// Original machine id, written into vmconfig.xml and passed as the first argument of every
        /// AgentClient.Vm call here.
        /// </summary>
        private const string OrgId = "5C2A9E00-4444-4A5B-9C3D-0000000000C1";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and each
        /// test deletes it at its end. Names are appended to it without a separator, so it ends in
        /// '/'. TrimEnd('/') gives the form passed to the agent as a target directory.
        /// </summary>
        private readonly string m_dir = Agent.NewDir(Path.GetTempPath());
        /// <summary>
        /// 300000 bytes, the same size SetHost records for d1_S1.avhd. Upload sends it in 5 pieces:
        /// 4 of 65536 and a last of 37856.
        /// </summary>
        private static readonly byte[] Base = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();
        /// <summary>
        /// 7000 bytes, sent in a single Upload piece. In the lan-free test it is the stale d1.vhd,
        /// so appending Base to it would give 307000 bytes instead of 300000.
        /// </summary>
        private static readonly byte[] Diff = Enumerable.Range(0, 7000).Select(i => (byte)(i % 13)).ToArray();
        /// <summary>
        /// 2500000 bytes, so Upload sends 39 pieces: 38 of 65536 and a last of 9632.
        /// </summary>
        private static readonly byte[] Data = Enumerable.Range(0, 2500000).Select(i => (byte)(i * 7 % 256)).ToArray();

        /// <summary>
        /// vmconfig.xml as a backup wrote it: a differencing chain on IDE and a data disk on SCSI.
        /// </summary>
        private static string Config(bool chain = true)
        {
            // With chain, the avhd comes first as the tail and d1.vhd is written with
            // tail="False", since bool concatenation yields "True" or "False". Without chain,
            // d1.vhd is the tail. Sizes come from the arrays, so they match what Upload sends.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><vm><name>web01</name><uuid>" + OrgId + "</uuid><mem_size>1024</mem_size><cpu_number>2</cpu_number><disks_info>"
                + (chain ? "<disk tail=\"True\" size=\"" + Diff.Length + "\" controller_type=\"5\" address=\"0\">C:\\VMs\\web01\\d1_S1.avhd</disk>" : "")
                + "<disk tail=\"" + !chain + "\" size=\"" + Base.Length + "\" controller_type=\"5\" address=\"0\">C:\\VMs\\web01\\d1.vhd</disk>"
                + "<disk tail=\"True\" size=\"" + Data.Length + "\" controller_type=\"6\" address=\"0\">C:\\VMs\\web01\\data disk.vhd</disk>"
                + "</disks_info><nics_info><nic mac=\"00155D000001\" staticmac=\"True\" elementname=\"Network Adapter\" connection=\"SW1\" /></nics_info></vm>";
        }

        private static void SetHost()
        {
            // One switch, SW1, which the config's nic names in connection. Also a record of
            // d1_S1.avhd with parent d1.vhd and Base's 300000-byte size.
            Agent.SetHost("<switch id=\"SW1\" name=\"External\"/><vhd path=\"C:\\VMs\\web01\\d1_S1.avhd\" parent=\"d1.vhd\" type=\"4\" size=\"300000\"/>");
        }

        /// <summary>
        /// Sends FS_CTRL_RECOVERY and returns the uuid of the restore it answers.
        /// </summary>
        private static string Recover(AgentClient client, string task, FsRecoverMode mode, string url, FsVmInfo vm)
        {
            // Only one machine goes into vm_info, so vm_count is 1.
            FsVmRecoverRequest request = new FsVmRecoverRequest { mode = (int)mode, vm_count = 1 };
            // The three-argument Text writes a string into a fixed-size field of the given length.
            // The two-argument form used below reads one back.
            AgentClient.Text(request.task_uuid, 40, task);
            AgentClient.Text(request.download_url, 256, url);
            byte[] bytes = HyperVBackup.ByteConvertHelper.Object2Bytes(vm);
            // vm_info is a fixed buffer, so its address is taken directly, which needs the unsafe
            // context the class declares.
            Marshal.Copy(bytes, 0, (IntPtr)request.vm_info, bytes.Length);
            byte[] reply = client.Call(FsCtrlCode.FS_CTRL_RECOVERY, request);
            // A non-OK ack fails the test here, before the body is read.
            Assert.Equal(FsAckCode.FS_ACK_OK, AgentClient.Ack(reply).ack_code);
            FsVmRecoverReponse response = AgentClient.Body<FsVmRecoverReponse>(reply);
            return AgentClient.Text(response.vm_uuid, 40);
        }

        /// <summary>
        /// Sends a file as GET_DATA write requests do: FsVmDataProcessInfo with the length, then the
        /// bytes, each piece acknowledged.
        /// </summary>
        private static void Upload(AgentClient client, string task, FsDataOperation operation, string name, byte[] data)
        {
            // The header carries the task, operation, file name, offset 0 and the total length.
            // The agent must answer error_code 0 before any bytes are sent.
            client.Send(FsCtrlCode.FS_CTRL_GET_DATA, AgentClient.Data(task, operation, name, 0, (ulong)data.Length));
            Assert.Equal(0, AgentClient.As<FsVmDataProcessInfo>(client.Reply()).error_code);
            // Pieces are at most 65536 bytes, each preceded by its own FsVmDataProcessInfo whose
            // retlen is the piece length. For example, Data's last piece starts at 2490368 with
            // retlen 9632.
            for (int offset = 0; offset < data.Length; offset += 65536)
            {
                int count = Math.Min(65536, data.Length - offset);
                client.Write(HyperVBackup.ByteConvertHelper.Object2Bytes(new FsVmDataProcessInfo { retlen = (ulong)count }));
                client.Write(data.Skip(offset).Take(count).ToArray());
                // Each piece is acknowledged before the next goes out, so the sender is never more
                // than one piece ahead.
                Assert.Equal(0, client.Read<FsVmDataProcessInfo>().error_code);
            }
        }

        private static FsTaskStatus StartAndWait(AgentClient client, string task, int operation)
        {
            // The operation number travels in the data header. The tests pass 0, 1 and 2 with
            // network, lan-free and mount restores.
            byte[] reply = client.Call(FsCtrlCode.FS_CTRL_START_TASK, AgentClient.Data(task, (FsDataOperation)operation));
            Assert.Equal(0, AgentClient.As<FsVmDataProcessInfo>(reply).error_code);
            // Polls until the task is neither transferring nor preparing, so any other status,
            // success or failure, ends the wait.
            Agent.WaitFor(() => client.Progress(task).task_status != (int)FsTaskStatus.FS_TS_TRANS_DATA && client.Progress(task).task_status != (int)FsTaskStatus.FS_TS_PREPARING_DATA);
            // A further Progress call reads the status that is returned.
            return (FsTaskStatus)client.Progress(task).task_status;
        }

        /// <summary>
        /// The host's machine named name, as its vm element.
        /// </summary>
        private static string HostVm(string name)
        {
            // Singleline lets .*? span lines, and the lazy match stops at the first </vm>, so only
            // this element is taken; [^>]* keeps name inside the opening tag. No match gives an
            // empty string, which the failure test relies on.
            return Regex.Match(Agent.Host(), "<vm [^>]*name=\"" + name + "\".*?</vm>", RegexOptions.Singleline).Value;
        }

        [Fact]
        public void NetworkRestoreMergesTheChainAndCreatesTheVm()
        {
            SetHost();
            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                // Mode 0 restores from the download URL into m_dir, passed without its trailing
                // slash.
                string uuid = Recover(client, task, 0, "http://fs/", AgentClient.Vm(OrgId, "restored", m_dir.TrimEnd('/'), "web01/"));
                string folder = m_dir + uuid + "/";
                // The restore folder, named by the returned uuid, already exists when the recovery
                // request is answered, before any data arrives.
                Assert.True(Directory.Exists(folder));

                Upload(client, task, FsDataOperation.FS_WRITE_XML, "vmconfig.xml", System.Text.Encoding.UTF8.GetBytes(Config()));
                Upload(client, task, FsDataOperation.FS_WRITE_DATA, "d1_S1.avhd", Diff);
                Upload(client, task, FsDataOperation.FS_WRITE_DATA, "d1.vhd", Base);
                // The data disk is uploaded as data_disk.vhd, yet the checks below expect it under
                // the config's name with a space, in Virtual Hard Disks.
                Upload(client, task, FsDataOperation.FS_WRITE_DATA, "data_disk.vhd", Data);
                // The agent acknowledges a chunk before it writes it.
                Agent.WaitFor(() => new FileInfo(folder + "Virtual Hard Disks/data disk.vhd").Length == Data.Length);
                Assert.Equal(Data, File.ReadAllBytes(folder + "Virtual Hard Disks/data disk.vhd"));

                // Running the task merges the uploaded chain: afterwards the avhd file is gone,
                // and the machine uses d1.vhd on controller 5.
                Assert.Equal(FsTaskStatus.FS_TS_FINISH, StartAndWait(client, task, 0));
                Assert.False(File.Exists(folder + "Virtual Hard Disks/d1_S1.avhd"));
                string vm = HostVm("restored");
                Assert.Contains("memory=\"1024\" cpus=\"2\"", vm);
                // Expected paths use backslashes and join the trimmed m_dir, the uuid folder and
                // Virtual Hard Disks.
                Assert.Contains("<disk controller=\"5\" address=\"0\" path=\"" + m_dir.TrimEnd('/') + "\\" + uuid + "\\Virtual Hard Disks\\d1.vhd\" />", vm);
                Assert.Contains("<disk controller=\"6\" address=\"0\" path=\"" + m_dir.TrimEnd('/') + "\\" + uuid + "\\Virtual Hard Disks\\data disk.vhd\" />", vm);
                // staticmac, elementname and connection from the config reappear as static, name
                // and switch. port must be some generated value of hex digits and dashes.
                Assert.Matches("<nic mac=\"00155D000001\" static=\"true\" name=\"Network Adapter\" switch=\"SW1\" port=\"[0-9a-f-]+\" />", vm);

                // The first id attribute in the element is the created machine's id.
                // FS_CTRL_GET_UUID with the restore uuid must return the same value.
                string created = Regex.Match(vm, "id=\"([^\"]+)\"").Groups[1].Value;
                FsVmRecoverReponse answer = AgentClient.Body<FsVmRecoverReponse>(client.Call(FsCtrlCode.FS_CTRL_GET_UUID, AgentClient.VmRequest("", 0, "", AgentClient.Vm(uuid))));
                Assert.Equal(created, AgentClient.Text(answer.vm_uuid, 40));
            }
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void RestoreOfAMissingDiskFailsAndLeavesNothing()
        {
            SetHost();
            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                string uuid = Recover(client, task, 0, "http://fs/", AgentClient.Vm(OrgId, "broken", m_dir.TrimEnd('/'), "web01/"));
                // The same task id again makes its handler throw: that session ends, the agent goes on.
                using (AgentClient again = new AgentClient())
                    Assert.ThrowsAny<Exception>(() => Recover(again, task, 0, "http://fs/", AgentClient.Vm(OrgId, "broken", m_dir.TrimEnd('/'), "web01/")));
                // Only the config is sent, so both disks it lists are missing when the task
                // starts.
                Upload(client, task, FsDataOperation.FS_WRITE_XML, "vmconfig.xml", System.Text.Encoding.UTF8.GetBytes(Config(false)));

                // The failed task removes the restore folder made at recovery and adds no machine,
                // so HostVm finds nothing.
                Assert.Equal(FsTaskStatus.FS_TS_ERROR, StartAndWait(client, task, 0));
                Assert.False(Directory.Exists(m_dir + uuid));
                Assert.Equal("", HostVm("broken"));
            }
            Directory.Delete(m_dir, true);
        }

        private static void Lzop(string file)
        {
            // -U removes the input once it is compressed, and -f overwrites an older .lzo. The
            // lzop executable must be on the path.
            Process lzop = Process.Start(new ProcessStartInfo("lzop", "-U -f \"" + file + "\"") { UseShellExecute = false });
            lzop.WaitForExit();
            Assert.Equal(0, lzop.ExitCode);
            // Moving the output back leaves the compressed data under the plain file's name, which
            // is where the restore reads it.
            File.Move(file + ".lzo", file);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void LanFreeRestoreCopiesThePointAndCreatesTheVm(int compressMode)
        {
            SetHost();
            // A fresh point name under MountBase keeps runs apart.
            string point = "lr" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string source = Agent.MountBase + point + "/web01/";
            Directory.CreateDirectory(source);
            File.WriteAllText(source + "vmconfig.xml", Config(false));
            File.WriteAllBytes(source + "d1.vhd", Base);
            File.WriteAllBytes(source + "data disk.vhd", Data);
            // Only in the lzop mode are the disks compressed in place; the other mode leaves them
            // as plain copies.
            if (compressMode == (int)FsCompressMode.COMPRESS_WITH_LZOP)
            {
                Lzop(source + "d1.vhd");
                Lzop(source + "data disk.vhd");
            }

            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                // Lan-free takes no URL. The source is the point path under MountBase, and the
                // compress mode tells the agent how to read the disks.
                string uuid = Recover(client, task, FsRecoverMode.HYPERV_RM_LANFREE, "", AgentClient.Vm(OrgId, "lanfree" + compressMode, m_dir.TrimEnd('/'), point + "/web01", compressMode));
                // A disk left in the restore folder by an earlier run is replaced, not extended.
                string disks = m_dir + uuid + "/Virtual Hard Disks/";
                Directory.CreateDirectory(disks);
                File.WriteAllBytes(disks + "d1.vhd", Diff);
                Assert.Equal(FsTaskStatus.FS_TS_FINISH, StartAndWait(client, task, 1));

                // Equality with Base shows that the stale 7000-byte file was replaced and, in the
                // lzop mode, that the disk was decompressed.
                Assert.Equal(Base, File.ReadAllBytes(disks + "d1.vhd"));
                Assert.Equal(Data, File.ReadAllBytes(disks + "data disk.vhd"));
                Assert.Contains("path=\"" + m_dir.TrimEnd('/') + "\\" + uuid + "\\Virtual Hard Disks\\data disk.vhd\"", HostVm("lanfree" + compressMode));
            }
            // Both the point and the restore folder are removed.
            Directory.Delete(Agent.MountBase + point, true);
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void MountRestoreCreatesTheVmOnTheDisksWhereTheyLie()
        {
            SetHost();
            // The point is m_dir itself. The config and disks are written straight into it, with
            // the data disk under its stored name data_disk.vhd.
            File.WriteAllText(m_dir + "vmconfig.xml", Config(false));
            File.WriteAllBytes(m_dir + "d1.vhd", Base);
            File.WriteAllBytes(m_dir + "data_disk.vhd", Data);

            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                // For a mount restore, the URL is the point's folder, and only the machine's
                // original id and new name are given.
                string uuid = Recover(client, task, FsRecoverMode.HYPERV_RM_MNT, m_dir, AgentClient.Vm(OrgId, "mounted"));
                Assert.Equal(FsTaskStatus.FS_TS_FINISH, StartAndWait(client, task, 2));

                string vm = HostVm("mounted");
                // The machine uses the disks where they lie in the point, without copying them.
                Assert.Contains("path=\"" + m_dir + "d1.vhd\"", vm);
                Assert.Contains("path=\"" + m_dir + "data_disk.vhd\"", vm);
                // dir holds the machine's store folder, which ends in Hyper_V\ plus the uuid.
                string store = Regex.Match(vm, "dir=\"([^\"]+)\"").Groups[1].Value;
                Assert.EndsWith("Hyper_V\\" + uuid, store);
                Assert.True(Directory.Exists(store));
                // Directory.Delete without recursion throws on a folder that is not empty, so this
                // also checks that the store holds nothing.
                Directory.Delete(store);
            }
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void FailedMountRestoreKeepsThePointAndDropsTheStoreFolder()
        {
            SetHost();
            File.WriteAllText(m_dir + "vmconfig.xml", Config(false));
            // The config lists a data disk, but only d1.vhd is written, so the restore must fail.
            File.WriteAllBytes(m_dir + "d1.vhd", Base);

            string task = Guid.NewGuid().ToString();
            using (AgentClient client = new AgentClient())
            {
                string uuid = Recover(client, task, FsRecoverMode.HYPERV_RM_MNT, m_dir, AgentClient.Vm(OrgId, "unmounted"));
                // The store folder may be on any drive, so the root of every drive is searched.
                Func<bool> stored = () => DriveInfo.GetDrives().Any(drive => Directory.Exists(drive.Name + "Hyper_V/" + uuid));
                // The store folder exists as soon as the recovery request is answered.
                Assert.True(stored());
                Assert.Equal(FsTaskStatus.FS_TS_ERROR, StartAndWait(client, task, 2));

                // On failure, the point's disk and config stay as they were, and the store folder
                // is removed.
                Assert.Equal(Base, File.ReadAllBytes(m_dir + "d1.vhd"));
                Assert.True(File.Exists(m_dir + "vmconfig.xml"));
                Assert.False(stored());
            }
            Directory.Delete(m_dir, true);
        }
    }
}
