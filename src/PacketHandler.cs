/*
 * Runs a TCP server that gives each accepted connection its own thread. Each thread reads
 * length-prefixed binary packets and hands control packets to handlers for Hyper-V backup and
 * recovery tasks, FC LUN mounts, backup-point files and host queries. A packet is a fixed
 * FsPacketHeader whose len field gives the number of body bytes that follow; the body starts with
 * an FsControlPacket whose ctrl_code picks the handler, and the rest is that handler's request
 * struct. Handlers return the complete reply for HandleSession to write, except OnGetData, which
 * talks on the stream itself and returns null. All sessions share one PacketHandler instance, so
 * task tables and stored credentials are common to every connection, and an exception from any
 * handler ends only the session that raised it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Management.Automation;
using System.Xml;
using Newtonsoft.Json;

namespace HyperVBackup
{
    partial class PacketHandler
    {


        /// <summary>
        /// Credentials saved by OnSetAuthentication after a successful login. PacketCtrl refuses
        /// every control code except FS_CTRL_HOST_AUTHENCATION while m_strUserName is null, and a
        /// failed login leaves an earlier saved pair in place. The handler is one shared instance,
        /// so these values are seen by every session thread.
        /// </summary>
        private string m_strUserName;
        private string m_strPasswd;
        public const int MAX_TRANS_SIZE = 0x32000; //200k

        public const int MAX_VMINFO_SIZE = 0x19000;//100k
        /*用来存储任务信息的数据结构*/
        public const int MAX_SCVMMOBJ_SIZE = 0x100000;//1M，用来存储scvmm 的虚机信息，严防乱拷，宏定义需要与scanvmmdef进行同步

        /// <summary>
        /// Backup tasks keyed by the task GUID from an FS_CTRL_BACKUP request; OnAddBackup adds
        /// them. The progress, cancel, start, data and file handlers find an entry by scanning the
        /// pairs for a matching key. It is backed by a ConcurrentDictionary because several session
        /// threads read and add at the same time.
        /// </summary>
        IDictionary<Guid, BackManager> m_Tasks;

        /// <summary>
        /// Recovery tasks keyed by task GUID, added by OnAddRecovery and searched the same way as
        /// m_Tasks. Handlers that look in both tables check the backup table first, so a GUID
        /// present in both resolves to the backup task.
        /// </summary>
        IDictionary<Guid, RecoverManager> m_RevTasks;

        /// <summary>
        /// Private, so the only instance is the static m_instance. Both tables are concurrent
        /// dictionaries used through IDictionary, so IDictionary.Add still throws ArgumentException
        /// on a key that is already present.
        /// </summary>
        private PacketHandler()
        {
            m_Tasks = new System.Collections.Concurrent.ConcurrentDictionary<Guid, BackManager>();

            m_RevTasks = new System.Collections.Concurrent.ConcurrentDictionary<Guid, RecoverManager>();
        }

        /// <summary>
        /// Returns the single handler that every session thread dispatches through. m_instance is
        /// already set by its static initializer, so all callers share the same task tables and
        /// credentials.
        /// </summary>
        public static PacketHandler GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new PacketHandler();
            }
            return m_instance;
        }

        //获取第一个匹配路径的可用磁盘空间
        public static bool GetFreeSpaceOfPathInBytes(string path, ref ulong retlong)
        {
            // The Uri is built before the try block, so a path it cannot parse as an absolute URI
            // throws to the caller instead of giving false. UNC paths are refused outright without
            // querying WMI.
            Uri uri = new Uri(path);
            if (uri.IsUnc)
            {
                HVBLog.WriteLine(String.Format("recovery path is unc:{0}", path));
                return false;
            }


            // pathlen holds the length of the best matching volume name so far and stays 0 when
            // nothing matched, which is the test made after the scan. frees and findpath always
            // belong to that same best match.
            ulong frees = 0;
            int pathlen = 0;
            string findpath = "notfind";
            try
            {
                // Every volume WMI reports is enumerated, but only those whose DriveType is above
                // 1 and whose Name is set are compared. Any exception inside the scan, from WMI or
                // from parsing a property, makes the method return false.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_Volume");
                foreach (ManagementObject drive in searcher.Get())
                {
                    if (UInt32.Parse(drive["DriveType"].ToString()) > 1)
                    {
                        if (drive["Name"] != null)
                        {
                            string volumepath = drive["Name"].ToString();
                            HVBLog.WriteLine(String.Format("find volume:{0}", volumepath));
                            // A volume matches when its Name occurs anywhere inside the path, not
                            // only at its start, and IndexOf here is case-sensitive, so
                            // "d:\backup" does not match a volume named "D:\".
                            if (-1 != path.IndexOf(volumepath))
                            {
                                //匹配现在支配的所有磁盘，选择匹配长度最长的磁盘作为返回值
                                int tmplen = volumepath.Length;
                                // For path D:\mnt\vol1\bk with volumes D:\ (3 characters) and
                                // D:\mnt\vol1\ (11 characters), both match and the mount point's
                                // free space is kept because its name is longer. A matching volume
                                // that reports no FreeSpace is passed over and does not block a
                                // shorter match.
                                if ((pathlen == 0 || tmplen > pathlen) && drive["FreeSpace"] != null)
                                {
                                    frees = UInt64.Parse(drive["FreeSpace"].ToString());
                                    pathlen = tmplen;
                                    findpath = volumepath;
                                    HVBLog.WriteLine(String.Format("find a match storage:{0} freesize:{1}", findpath, frees));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                HVBLog.WriteLine(String.Format("query recovery storage failed, path:{0}", path));
                return false;
            }

            // retlong is written only on this success path; on every false return the caller's
            // variable keeps the value it came in with.
            if (pathlen > 0)
            {
                HVBLog.WriteLine(String.Format("find match path:{0} freespace:{1}", findpath, frees));
                retlong = frees;
                return true;
            }

            HVBLog.WriteLine(String.Format("find recovery path failed:{0}", path));
            return false;
        }

        /// <summary>
        /// Runs for ever on the calling thread. It reads the LUN config, binds an IPv4 socket to
        /// the endpoint HVBConfig supplies, and allows a backlog of 10 pending connections. Each
        /// accepted socket goes to HandleSession on a new thread, so slow requests on one
        /// connection do not hold up others. A bind or listen failure throws out of this method.
        /// </summary>
        public static void StartListen()
        {
            HVBLog.WriteLine("HVB Server Is Running.");
            HVBLog.WriteLine("HVB Server Is Listening.");
            string configLunInfo="";
            VirtualMachine.GetLunConfig(ref configLunInfo);

            Socket tcpServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            tcpServer.Bind(HVBConfig.GetInstance().GetConnectInfo());
            tcpServer.Listen(10);

            while (true)
            {
                HVBLog.WriteLine("HVB Server Is Accepting.");
                Socket handler = tcpServer.Accept();
                Thread threadServer = new Thread(new ParameterizedThreadStart(HandleSession),(1 << 23)); //8388608=8M
                threadServer.Start(handler);
            }
        }

       //接受从从于fsVM端通过HyperV-Helper发送过来的数据
        public static int HypervRead(NetworkStream stream, byte[] buf,int length)
        {
            // Loops until exactly length bytes are in buf, because NetworkStream.Read may return
            // fewer bytes than asked. The result is 0 when the peer closes the stream part way, -1
            // on any exception including a timeout, and otherwise the size of the last chunk read,
            // which is positive but not the total. With length 0 the loop never runs and 0 comes
            // back, which callers treat the same as a closed connection.
            int offset = 0;
            int read_size = 0;
            try
            {
                // Each pass moves offset forward and shrinks ReadHead by the amount just read. For
                // length 100 read as 60 then 40, offset goes 0, 60, 100 and the method returns 40.
                for (int ReadHead = length; ReadHead != 0; offset += read_size, ReadHead -= read_size)
                {
                    read_size = stream.Read(buf,offset,ReadHead);
                    if (0 == read_size)
                    {
                        HVBLog.WriteLine(String.Format("recv {0} bytes from client.",read_size));
                        return 0;
                    }
                }
            }
            catch (Exception)
            {
                HVBLog.WriteLine(String.Format("recv error"));
                return -1;
            }
            
            return read_size;
        }

        /// <summary>
        /// Serves one connection until the peer closes it, a read fails, or a handler throws. Each
        /// turn reads a whole FsPacketHeader, then exactly header.len body bytes, joins them and
        /// passes the result to PacketCtrl. The reply is written only when it is longer than a bare
        /// header, so handlers signal no reply with null or a short array. Requests on one
        /// connection are handled strictly one after another, each finishing before the next header
        /// is read.
        /// </summary>
        static void HandleSession(object obj)
        {         
            // The header size comes from the marshalled struct layout, so it must equal the size
            // the sender writes; any mismatch shifts every later read on the connection.
            int headerlen = Marshal.SizeOf(typeof(FsPacketHeader));
            Socket clientSocket = (Socket)obj;
            NetworkStream networkStream = new NetworkStream(clientSocket);
            
            IPAddress socket_client_ip = ((IPEndPoint)clientSocket.RemoteEndPoint).Address;
            byte[] byteData = null;
            int iSize = 0;
            while (true)
            {
                try
                {
                    if (networkStream.CanRead)
                    {
                        //read packet head
                        byte[] byteDataHead = new byte[headerlen];

                        // A header that cannot be read in full ends the session; there is no
                        // attempt to find the start of the next packet.
                        iSize = HypervRead(networkStream, byteDataHead, headerlen);
                        if (iSize <= 0)
                        {
                            break;
                        }

                        //unpack head
                        FsPacketHeader PacketHead = (FsPacketHeader)ByteConvertHelper.Bytes2Object(byteDataHead, typeof(FsPacketHeader));

                        //read packet detail following head
                        byte[] PacketDetail = new byte[PacketHead.len];
                        // PacketHead.len comes straight from the peer and sizes the body buffer. A
                        // len of 0 makes HypervRead return 0 and closes the session.
                        iSize = HypervRead(networkStream, PacketDetail, PacketHead.len);
                        if (iSize <= 0)
                        {
                            break;
                        }

                        //unpack control code
                        FsControlPacket stControlPack = (FsControlPacket)ByteConvertHelper.Bytes2Object(PacketDetail, typeof(FsControlPacket));

                        //combine packet head and packet detail
                        byteData = byteDataHead.Concat(PacketDetail).ToArray();

                        //log
                        HVBLog.WriteLine(String.Format("Get {0} bytes from client {1}.", byteData.Length, socket_client_ip.ToString()));

                    }
                    else
                    {
                        HVBLog.WriteLine("network can not read ...");
                        break;
                    }
                }
                catch (Exception e)
                {
                    HVBLog.WriteLine(e.ToString());
                    HVBLog.WriteLine("Exit HandleSession ...");
                    break;
                }

                // byteData is set only after both reads succeeded, since every failure above
                // leaves the loop, so it is not null here.
                if (byteData.Length > headerlen)
                {
                    //handle packet
                    HVBLog.WriteLine(String.Format("+++++++++++++handle packet is begin"));
                    byte[] bOutput;
                    try
                    {
                        // OnGetData writes to networkStream itself, so the stream is passed
                        // through. An exception from any handler is logged and closes the
                        // connection; no error reply is sent.
                        bOutput = PacketHandler.GetInstance().PacketCtrl(byteData, networkStream);
                    }
                    catch (Exception e)
                    {
                        HVBLog.WriteLine(e.ToString());
                        HVBLog.WriteLine("Exit HandleSession ...");
                        break;
                    }
                    HVBLog.WriteLine(String.Format("+++++++++++++handle packet is done"));


                    //send response
                    if (bOutput != null && (bOutput.Length > headerlen))
                    {
                        try
                        {
                            networkStream.Write(bOutput, 0, bOutput.Length);


                            //log
                            HVBLog.WriteLine(String.Format("Send {0} bytes to client {1}.", bOutput.Length, socket_client_ip.ToString()));
                        }
                        catch (Exception e)
                        {
                            HVBLog.WriteLine(String.Format("send to {0} failed, error:{1}", socket_client_ip.ToString(), e.ToString()));
                        }
                    }
                }
                else
                {
                    HVBLog.WriteLine("Packet is invalid.");
                }
            }

            // Reached only by leaving the loop; the stream is closed before the socket it wraps.
            networkStream.Close();
            networkStream.Dispose();

            clientSocket.Close();
            clientSocket.Dispose();
            
        }

        /// <summary>
        /// Parses the header again from the joined buffer and routes by message type. For control
        /// messages the FsControlPacket right after the header chooses the handler, and the bytes
        /// after that are the handler's request. The return value is the complete reply. ACK
        /// messages, FS_CTRL_DELETE_TASK and unknown message types return the one-byte default,
        /// which HandleSession does not send.
        /// </summary>
        protected byte[] PacketCtrl(byte[] PacketDetail, NetworkStream networkStream)
        {

            HVBLog.WriteLine(String.Format("Unpack Packet."));

            // One byte is shorter than any header, so returning this array means send nothing.
            byte[] response = new byte[1];

            FsPacketHeader header = (FsPacketHeader)ByteConvertHelper.Bytes2Object(PacketDetail, typeof(FsPacketHeader));
            switch (header.msg_type)
            {
                case FsMsgType.FS_MT_CONTRL:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_MT_CONTRL."));

                        int packet_head_len = Marshal.SizeOf(typeof(FsPacketHeader));
                        // Cuts out exactly one FsControlPacket just after the header. The request
                        // payload, if any, begins at packet_head_len plus that size.
                        byte[] FsCtrlPack = CommonUtil2.SubByte(
                        PacketDetail,
                         packet_head_len,
                         Marshal.SizeOf(typeof(FsControlPacket)));

                        FsControlPacket PacketCtrl = (FsControlPacket)ByteConvertHelper.Bytes2Object(FsCtrlPack, typeof(FsControlPacket));
                        HVBLog.WriteLine(String.Format("control code is{0}", PacketCtrl.ctrl_code));
                        // Authentication gate. Until OnSetAuthentication has stored a user name,
                        // every other control code gets an FS_ACK_AUTH_FAILED ack. The stored name
                        // is on the shared instance, so a login on any connection opens the gate
                        // for all of them.
                        if (PacketCtrl.ctrl_code != FsCtrlCode.FS_CTRL_HOST_AUTHENCATION && m_strUserName == null)
                        {
                            HVBLog.WriteLine(String.Format("not authenticated, control code " + (int)PacketCtrl.ctrl_code));
                            return OnReturnErrorMsgACK(PacketCtrl.ctrl_code, FsAckCode.FS_ACK_AUTH_FAILED);
                        }
                        switch (PacketCtrl.ctrl_code)
                        {
                            case FsCtrlCode.FS_CTRL_SCAN_VMS:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_SCAN_VMS."));
                                    return OnScanVM();
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_SCAN_DS:	//返回备份存储的可用空间
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_SCAN_DS."));
                                    // Most cases pass everything after the control packet as the
                                    // request and ignore body_length. Only authentication and
                                    // FS_CTRL_GET_VM_INFO cut the payload to body_length. For
                                    // example, a 500-byte PacketDetail whose header and control
                                    // packet take 40 bytes together gives a 460-byte payload
                                    // starting at offset 40.
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnGetRecoveryStorageFreeSpace(StartTask);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_HOST_AUTHENCATION:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_HOST_AUTHENCATION."));
                                    // Here the slice length is the control packet's body_length,
                                    // not the rest of the buffer. OnSetAuthentication uses a
                                    // default request when fewer bytes than
                                    // FsHostAuthenticationRequest arrive.
                                    byte[] PasswdByteData = CommonUtil2.SubByte(
                                       PacketDetail,
                                        packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                        PacketCtrl.body_length);


                                    return OnSetAuthentication(PasswdByteData);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_DELETE_VM:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_DELETE_VM."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnDelVm(StartTask);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_GET_UUID:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_UUID."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnGetVmuuid(StartTask);

                                }
                                break;
                            case FsCtrlCode.FS_CTRL_DEL_SNAPSHOT:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_DEL_SNAPSHOT."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnDelSnapshot(StartTask);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_DEL_BACKUPPOINT:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_DEL_BACKUPPOINT."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnDelBackupPoint(StartTask);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_BACKUP:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_BACKUP."));
                                    byte[] bytesbackupDetail = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnAddBackup(bytesbackupDetail);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_START_TASK:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_START_TASK."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnStartTask(StartTask);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_DATA:	//读数据to对端
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_DATA."));
                                    byte[] ReadWrite = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    // OnGetData sends all of its replies over networkStream and
                                    // returns null, so HandleSession writes nothing after it.
                                    return OnGetData(ReadWrite, networkStream);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_GET_FILES:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_FILES."));
                                    byte[] bytesGetPacket = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnGetFiles(bytesGetPacket);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_RECOVERY:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_RECOVERY."));
                                    byte[] bytesPacketDetail = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnAddRecovery(bytesPacketDetail);
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_CREATE_TASK:
                                {
                                    HVBLog.WriteLine(String.Format("Type FS_CTRL_CREATE_TASK."));

                                    // Needs no payload; a fresh task GUID is generated and
                                    // returned.
                                    return OnCreateJob();
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_GET_VM_INFO:
                                {
                                    HVBLog.WriteLine(String.Format("Type FS_CTRL_CREATE_TASK."));

                                    byte[] getVmInfo = CommonUtil2.SubByte(
                                    PacketDetail,
                                     packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                     PacketCtrl.body_length);

                                    return OnGetVmDiskSize(getVmInfo);

                                }
                                break;

                            case FsCtrlCode.FS_CTRL_DELETE_TASK:	//正常任务结束
                                {
                                    // Only logged. The switch falls through to the one-byte
                                    // default, so the peer gets no reply and the task stays in its
                                    // table.
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_DELETE_TASK."));
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_CANCEL_TASK:	//用户取消任务
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_CANCEL_TASK."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)))
                                             );

                                    return OnCancel(StartTask);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_TASK_PROGRESS:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_TASK_PROGRESS."));
                                    byte[] StartTask = CommonUtil2.SubByte(
                                            PacketDetail,
                                             packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                             PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnGetProgress(StartTask);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_HOST_DISK_INFO:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_HOST_DISK_INFO."));

                                    return OnGetHostDiskInfoList();
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_SNAPSHOT_MERGE_STATUS:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_SNAPSHOT_MERGE_STATUS."));
                                    return OnGetSnapshotMergeStatus();
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_MOUNT_FC_LUN:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_MOUNT_FC_LUN."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnMountFcLun(bytesLunInfo);

                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_available_AGENT_FC_TARGET:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_available_AGENT_FC_TARGET."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnGetavailableTarget(bytesLunInfo);

                                }
                                break;


                            case FsCtrlCode.FS_CTRL_WRITE_CONFIG_FILE:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_WRITE_CONFIG_FILE."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnWriteConfigFileData(ref bytesLunInfo);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_INFO:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_BACKUPPOINT_INFO."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnGetConfigFileData(bytesLunInfo);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_UMOUNT_FC_LUN:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_UMOUNT_FC_LUN."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnUmountFcLun(bytesLunInfo);

                                }
                                break;
                            case FsCtrlCode.FS_CTRL_READ_CONFIG_FILE:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_READ_CONFIG_FILE."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnReadConfigFileData(bytesLunInfo);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_SIZE:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_BACKUPPOINT_SIZE."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnGetLanfreePointSize(bytesLunInfo);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_CHECK_BACKUPPOINT_EXIST:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_CHECK_BACKUPPOINT_EXIST."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnCheckLanfreePointExist(bytesLunInfo);
                                }
                                break;

                            case FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_CHECK_FC_LUN_IS_MOUNTED."));
                                    byte[] bytesLunInfo = CommonUtil2.SubByte(
                                         PacketDetail,
                                          packet_head_len + Marshal.SizeOf(typeof(FsControlPacket)),
                                          PacketDetail.Length - (packet_head_len + Marshal.SizeOf(typeof(FsControlPacket))));

                                    return OnCheckIsLunMounted(bytesLunInfo);

                                }
                                break;

                            case FsCtrlCode.FS_CTRL_CHECK_SCVMM_NODE:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_CHECK_SCVMM_NODE."));
                                    // The SCVMM and agent queries that follow take no payload, so
                                    // nothing after the control packet is read.
                                    return CheckScvmmEnable();
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_HOST:
                               {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_SCAN_SCMANAGE_HOST."));
                                    return ScanSCHostList();
                                }
                               break;
                            case FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_VM:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_SCAN_SCMANAGE_VM."));
                                    return ScanSCVMList();
                                }break;
                            case FsCtrlCode.FS_CTRL_GET_AGENT_BASIC_INFO:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_GET_AGENT_BASIC_INFO."));
                                    return GetAgentBasicInfo();
                                }
                                break;
                            case FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_CLUSTER:
                                {
                                    HVBLog.WriteLine(String.Format("Message Type FS_CTRL_SCAN_SCMANAGE_CLUSTER."));
                                    return ScanSCHostCluster();
                                }
                                break;
                            default:
                                {
                                    HVBLog.WriteLine(String.Format("Invalid Message Type " + (int)PacketCtrl.ctrl_code));
                                    // An unknown control code gets an FS_ACK_ERR ack echoing that
                                    // code, and the session carries on.
                                    return OnReturnErrorMsgACK(PacketCtrl.ctrl_code,FsAckCode.FS_ACK_ERR);
                                }
                                break;
                        }
                    }
                    break;
                case FsMsgType.FS_MT_ACK:
                    {
                        // An ACK from the peer needs no answer, so the one-byte default is
                        // returned.
                        HVBLog.WriteLine(String.Format("Message Type FS_MT_ACK."));
                    }
                    break;
                default:
                    {
                        // An unknown message type is dumped to BAD_PACKET.dmp in the process's
                        // working directory, replacing any earlier dump, and no reply is sent.
                        File.WriteAllBytes("BAD_PACKET.dmp", PacketDetail);

                        HVBLog.WriteLine(String.Format("Invalid Message Type " + (int)header.msg_type));
                    }
                    break;
            }


            return response;
        }

        /// <summary>
        /// Set by the static initializer, before GetInstance is first called.
        /// </summary>
        private static PacketHandler m_instance = new PacketHandler();

       
        /// <summary>
        /// Checks a user name and password through SystemService.InitSystemService and replies with
        /// an ack only. A payload shorter than FsHostAuthenticationRequest leaves the struct at its
        /// default values instead of failing. Each field is taken as 20 bytes and decoded as ASCII.
        /// Encoding.ASCII.GetString keeps NUL bytes, so any NUL padding inside those 20 bytes stays
        /// in the strings that are checked and stored.
        /// </summary>
        private unsafe byte[] OnSetAuthentication(byte[] passwd)
        {
            
            /* unpack the buffer to stHSAuthRequest*/
            FsHostAuthenticationRequest stHSAuthRequest = new FsHostAuthenticationRequest();
            if (passwd != null && passwd.Length >= Marshal.SizeOf(typeof(FsHostAuthenticationRequest)))
            {
                stHSAuthRequest = (FsHostAuthenticationRequest)ByteConvertHelper.Bytes2Object(passwd, typeof(FsHostAuthenticationRequest));
            }
            String UserName = Encoding.ASCII.GetString(CommonUtil2.ToByteArray(stHSAuthRequest.usrname, 20));
            String Passwd = Encoding.ASCII.GetString(CommonUtil2.ToByteArray(stHSAuthRequest.password, 20));
            bool ret = false;

            // On success both values are stored on the shared instance, which opens PacketCtrl's
            // gate for later requests. On failure nothing stored earlier is cleared.
            if (SystemService.GetInstance().InitSystemService(null, UserName, Passwd))
            {
                ret = true;
                /*Save the account and passwd*/
                m_strUserName = UserName;
                m_strPasswd = Passwd;
            }
            
            FsAckPacket stAckPact;
            stAckPact.ack_code = (ret ? FsAckCode.FS_ACK_OK : FsAckCode.FS_ACK_AUTH_FAILED);
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_HOST_AUTHENCATION;
            byte[] byteAck = GetSendBytes(null, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_HOST_AUTHENCATION."));
            return byteAck;
        }

        /// <summary>
        /// Walks every network interface and prints its details to the console, looking for an
        /// Ethernet or Wi-Fi adapter with the IPv4 address HVBConfig names as the local IP. On a
        /// match it sets ipstr to that address and out_macstr to the adapter's MAC and returns
        /// true. Otherwise both refs keep their incoming values and it returns false.
        /// </summary>
        public static Boolean ShowNetworkInterfaces(ref String ipstr, ref String out_macstr)
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            Console.WriteLine("Interface information for {0}.{1}     ",
                    computerProperties.HostName, computerProperties.DomainName);
            if (nics == null || nics.Length < 1)
            {
                Console.WriteLine("  No network interfaces found.");
                return false;
            }

            Console.WriteLine("  Number of interfaces .................... : {0}", nics.Length);


            bool find_ip=false;

            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                Console.WriteLine();
                Console.WriteLine(adapter.Description);
                Console.WriteLine(String.Empty.PadLeft(adapter.Description.Length, '='));
                Console.WriteLine("  Interface type .......................... : {0}", adapter.NetworkInterfaceType);
                Console.Write("  Physical address ........................ : ");
                PhysicalAddress address = adapter.GetPhysicalAddress();
                byte[] bytes = address.GetAddressBytes();
                String macstr = "";
                // Builds the MAC as upper-case hex pairs joined by dashes, so bytes 0x0A, 0x1B,
                // 0x2C give "0A-1B-2C". An adapter with no physical address gives an empty string.
                for (int i = 0; i < bytes.Length; i++)
                {
                    Console.Write("{0}", bytes[i].ToString("X2"));
                    macstr = macstr + bytes[i].ToString("X2") ;
                    if (i != bytes.Length - 1)
                    {
                        Console.Write("-");
                        macstr = macstr + "-";
                    }

                }
                Console.WriteLine();
                Console.Write("mac:{0}",macstr);
                Console.WriteLine();

                // Only these two adapter types are compared. Loopback, tunnel and other interfaces
                // are printed but never matched.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    Console.WriteLine(adapter.Name);
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            string localIp = HVBConfig.GetInstance().GetLocalIp();
                            // The comparison is on the full address string, so the configured IP
                            // must be in the same dotted form that IPAddress.ToString produces.
                            if (localIp.CompareTo(ip.Address.ToString()) == 0)
                            {
                                find_ip = true;
                                Console.WriteLine(ip.Address.ToString());
                                ipstr = localIp;
                                out_macstr = macstr;
                                break;
                            }

                        }
                    }
                }

                 // Stops at the first adapter that matched, so a later adapter with the same
                 // address is not examined.
                 if( find_ip )
                     break;
            }
            return find_ip;
        }

        /// <summary>
        /// Walks physical disk, then partition, then logical disk, over disks whose WMI Status is
        /// "OK", looking for the logical disk named by lun_uuid. A match is either the drive letter
        /// alone ("E" matches "E:") or the full name. On the first match it appends one
        /// LanFreeDiskInfo and returns true. That entry holds the disk index, free bytes, name and
        /// the serial from ConsoleApplication3.Drive.GetDrive for lun_uuid. With no match nothing
        /// is appended and the result is false. WMI errors are not caught.
        /// </summary>
        public static bool GetLanFreeDiskByVolumeName(string lun_uuid, ref List<LanFreeDiskInfo> volume_path)
        {

            using (ManagementClass diskDrive = new ManagementClass("Win32_Diskdrive"))
            {
                ManagementObjectCollection moc = diskDrive.GetInstances();
                foreach (ManagementObject mo in moc)
                {

                    HVBLog.WriteLine("find disk,Index:" + mo["Index"].ToString());
                    int disk_index = int.Parse(mo["Index"].ToString());
                    HVBLog.WriteLine("find disk,Status:"+mo["Status"]);
                    
                    String s = mo["Status"].ToString();
                    if (s == "OK")
                    {

                    foreach (ManagementObject diskPart in mo.GetRelated("Win32_DiskPartition"))
                    {
                        HVBLog.WriteLine("find parttion,name:"+diskPart["Name"]);
                        foreach (ManagementBaseObject disk in diskPart.GetRelated("Win32_LogicalDisk"))
                        {
                            HVBLog.WriteLine("find volume,name:" + disk["Name"]);
                            string diskpath = disk["Name"].ToString();
                            HVBLog.WriteLine("find volume,FreeSpace:" + disk["FreeSpace"].ToString());
                            // FreeSpace is read and parsed for every logical disk visited, before
                            // the name test, so each one must report a FreeSpace value.
                            long freespace = long.Parse(disk["FreeSpace"].ToString());
                            if (diskpath.Substring(0, 1) == lun_uuid || diskpath == lun_uuid)
                            {
                                ConsoleApplication3.Drive dr = ConsoleApplication3.Drive.GetDrive(lun_uuid);
                                HVBLog.WriteLine("logical disk,serialnumber:" + dr.SerialNumber.ToString());
                                string serialnumber = dr.SerialNumber.ToString();

                                LanFreeDiskInfo info=new LanFreeDiskInfo();
                                info.disk_index=disk_index;
                                info.free_size=freespace;
                                info.disk_path=diskpath;
                                info.serialnumber=serialnumber;

                                volume_path.Add(info);
                                return true;
                            }
                        }
                    }
                    }
                }
            }

            HVBLog.WriteLine("find disk failed when GetLanFreeDiskByVolumeName.");
            return false;
        }

        /// <summary>
        /// Same disk, partition and logical-disk walk as GetLanFreeDiskByVolumeName. Here each
        /// logical disk's serial number is fetched through ConsoleApplication3.Drive.GetDrive and
        /// compared exactly with serialnumber. The first disk whose serial matches is appended and
        /// true is returned. Disks whose Status is not "OK" are skipped, including all of their
        /// partitions.
        /// </summary>
        public static bool GetLanFreeDiskBySerialnumber(string serialnumber, ref List<LanFreeDiskInfo> volume_path)
        {

            using (ManagementClass diskDrive = new ManagementClass("Win32_Diskdrive"))
            {
                ManagementObjectCollection moc = diskDrive.GetInstances();
                foreach (ManagementObject mo in moc)
                {

                    HVBLog.WriteLine("disk device,Index:" + mo["Index"].ToString());
                    int disk_index = int.Parse(mo["Index"].ToString());
                    HVBLog.WriteLine("disk device,Status:" + mo["Status"]);

                    String s = mo["Status"].ToString();
                    if (s == "OK")
                    {
                        foreach (ManagementObject diskPart in mo.GetRelated("Win32_DiskPartition"))
                        {
                            HVBLog.WriteLine("disk parttion,name:" + diskPart["Name"]);
                            foreach (ManagementBaseObject disk in diskPart.GetRelated("Win32_LogicalDisk"))
                            {
                                HVBLog.WriteLine("logical disk,name:" + disk["Name"]);
                                string diskpath = disk["Name"].ToString();
                                HVBLog.WriteLine("logical disk,FreeSpace:" + disk["FreeSpace"].ToString());
                                long freespace = long.Parse(disk["FreeSpace"].ToString());
                                // The drive is looked up by the first character of the WMI name,
                                // so "F:" is passed as "F".
                                ConsoleApplication3.Drive dr = ConsoleApplication3.Drive.GetDrive(diskpath.Substring(0, 1));
                                HVBLog.WriteLine("logical disk,serialnumber:" + dr.SerialNumber.ToString());
                                string local_serialnumber = dr.SerialNumber.ToString();
                                if (local_serialnumber == serialnumber)
                                {

                                    LanFreeDiskInfo info = new LanFreeDiskInfo();
                                    info.disk_index = disk_index;
                                    info.free_size = freespace;
                                    info.disk_path = diskpath;
                                    info.serialnumber = local_serialnumber;

                                    volume_path.Add(info);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            HVBLog.WriteLine("find disk failed when GetLanFreeDiskBySerialnumber.");
            return false;
        }

        /// <summary>
        /// Drives diskpart through redirected standard input: select the disk by index, take it
        /// offline, wait five seconds, bring it online and exit. It returns true once diskpart
        /// exits, whatever happened, and the redirected output and error streams are not read.
        /// </summary>
        public static bool RemountDiskByDiskIndex(int disk_index)
        {
            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = @"C:\Windows\System32\diskpart.exe";

            p.Start();
            p.StandardInput.WriteLine("select disk " + disk_index.ToString());
            p.StandardInput.AutoFlush = true;
            p.StandardInput.WriteLine("offline disk");
            p.StandardInput.AutoFlush = true;

            Thread.Sleep(5000);
            p.StandardInput.WriteLine("online disk");
            p.StandardInput.AutoFlush = true;
            p.StandardInput.WriteLine("exit");
            p.WaitForExit();
            p.Close();
            return true;
        }

        /// <summary>
        /// Builds a reply as header, then ack packet, then the marshalled response when response is
        /// not null. Header sizes grow with the response: with no response body_lenPacket is 72,
        /// body_lenModule 16 and len 8, while a 40-byte response makes them 112, 56 and 48. len is
        /// what the peer reads after the header, so it equals the bytes appended only when
        /// FsAckPacket marshals to 8 bytes.
        /// </summary>
        private unsafe byte[] GetSendBytes(Object response, FsAckPacket stAckPact)
        {
            int respSize = response == null ? 0 : Marshal.SizeOf(response);
            FsPacketHeader stHeader = new FsPacketHeader();
            // Zeroes the whole header, padding included, so any field not set below goes out as
            // zero.
            CommonUtil2.memset((byte*)&stHeader, 0, Marshal.SizeOf(typeof(FsPacketHeader)));
            stHeader.magic_num = 0xFEFCFEFC;
            stHeader.body_lenPacket = 72 + respSize;
            stHeader.body_lenModule = 16 + respSize;
            stHeader.msg_type = FsMsgType.FS_MT_ACK;
            stHeader.len = 8 + respSize;

            byte[] bytes_stAckPact = ByteConvertHelper.Object2Bytes(stAckPact);
            byte[] headerByte = ByteConvertHelper.Object2Bytes(stHeader);
            byte[] byteAck = headerByte.Concat(bytes_stAckPact).ToArray();
            if (response == null)
                return byteAck;

            return byteAck.Concat(ByteConvertHelper.Object2Bytes(response)).ToArray(); 
        }

        /// <summary>
        /// Answers FS_CTRL_CHECK_SCVMM_NODE with is_scvmm_enable set to 1 and ack code FS_ACK_ERR.
        /// The IP and MAC lookup only feeds console output and does not change the reply.
        /// </summary>
        private byte[] CheckScvmmEnable()
        {

            {	/* send the response buffer */
                String ipstr = "";
                String macstr = "";
                ShowNetworkInterfaces(ref ipstr, ref macstr);
                
                Console.Write("ip:{0} mac:{1}", ipstr,macstr);
                Console.WriteLine();
                
                /* fill the response packet body*/
                FsSCEnableResponse stSCEnableResponse = new FsSCEnableResponse();
                stSCEnableResponse.is_scvmm_enable = 1; //1表示支持安装scvmm agent

                FsAckPacket stAckPact = new FsAckPacket();
                stAckPact.ack_code = FsAckCode.FS_ACK_ERR;
                stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_CHECK_SCVMM_NODE;

                byte[] byteAck = GetSendBytes(stSCEnableResponse, stAckPact);

                HVBLog.WriteLine(String.Format("Processed FS_CTRL_CHECK_SCVMM_NODE."));
                return byteAck;
            }
        
        }


        /// <summary>
        /// Serializes obj to JSON with Json.NET, encodes it as UTF-8 and copies it into des,
        /// declaring the capacity as MAX_SCVMMOBJ_SIZE. The caller must pin a buffer at least that
        /// large. The UTF-8 byte length is returned and callers store it as scan_result_len.
        /// </summary>
        private unsafe int SetSCVMMResponseData(byte* des, object obj)
        {
            string strJson = JsonConvert.SerializeObject(obj);
            byte[] sourceArray = Encoding.UTF8.GetBytes(strJson);
            CommonUtil2.bytecpy_s(des,MAX_SCVMMOBJ_SIZE,sourceArray);
            return sourceArray.Length;
        }

        /// <summary>
        /// Always replies that host scanning is unsupported: FS_ACK_NODE_UNSUPPORT_ERROR in the
        /// body, a zero result length and ack FS_ACK_ERR.
        /// </summary>
        private byte[] ScanSCHostList()
        {
            FsSCVMMScanResponse stScVMMScanResponse = new FsSCVMMScanResponse();
            stScVMMScanResponse.ret_error_code = (int)FsAckErrCodeEx.FS_ACK_NODE_UNSUPPORT_ERROR;
            stScVMMScanResponse.scan_result_len = 0;

            FsAckPacket stAckPact;
            stAckPact.ack_code = FsAckCode.FS_ACK_ERR;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_HOST;

            byte[] byteAck = GetSendBytes(stScVMMScanResponse, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_SCAN_SCMANAGE_HOST."));
            return byteAck;
        }


        /// <summary>
        /// Collects the computer name and OS caption from the first Win32_OperatingSystem row. It
        /// adds the MAC of the adapter that holds the configured local IP and an OS type code. All
        /// of this is returned as JSON inside an FsSCVMMScanResponse with ack FS_ACK_OK and
        /// ret_error_code 0.
        /// </summary>
        private unsafe byte[] GetAgentBasicInfo()
        {


            {
                 LocalAgentBasicInfo stAgentBasicInfo = new LocalAgentBasicInfo();

                ManagementObjectSearcher wmiqueryos = new ManagementObjectSearcher("select Caption,OSArchitecture,CSName from Win32_OperatingSystem");
                ManagementObjectCollection oscol = wmiqueryos.Get();
                foreach (ManagementObject osvar in oscol)
                {
                    stAgentBasicInfo.computer_name = (string)osvar.Properties["CSName"].Value;
                    stAgentBasicInfo.os_version_str = (string) osvar.Properties["Caption"].Value;
                    stAgentBasicInfo.mac_addr = null;
                    string ipstr=null;
                    // mac_addr stays null when no adapter holds the configured IP, and Json.NET
                    // then writes it as null.
                    ShowNetworkInterfaces(ref ipstr, ref stAgentBasicInfo.mac_addr);
                    // This is an exact caption match. "Microsoft Windows Server 2016 Standard"
                    // maps to WIN_SERVER_16_X64, and any other caption, for example another
                    // edition of the same release, gives OTHER_OS.
                    switch(stAgentBasicInfo.os_version_str)
                    {
                        case "Microsoft Windows Server 2016 Standard":
                            stAgentBasicInfo.os_version_int = (int)FsAgetnOsType.WIN_SERVER_16_X64;
                            break;
                        default:
                            stAgentBasicInfo.os_version_int = (int)FsAgetnOsType.OTHER_OS;
                            break;
                    }

                    // Only the first row is used.
                    break;
                }
                
                FsSCVMMScanResponse stmmScanResponse = new FsSCVMMScanResponse();
                stmmScanResponse.ret_error_code = 0;
                // The 1 MiB buffer is allocated here and pinned with fixed so SetSCVMMResponseData
                // can write into it through a pointer; it is released when that statement ends.
                stmmScanResponse.result_json_data = new byte[MAX_SCVMMOBJ_SIZE];
                fixed (byte* des = stmmScanResponse.result_json_data)
                    stmmScanResponse.scan_result_len = SetSCVMMResponseData(des, stAgentBasicInfo);

                FsAckPacket stAckPact = new FsAckPacket();
                stAckPact.ack_code = FsAckCode.FS_ACK_OK;
                stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_AGENT_BASIC_INFO;

                byte[] byteAck = GetSendBytes(stmmScanResponse, stAckPact);

                HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_AGENT_BASIC_INFO."));
                return byteAck;
            }
        }

        /// <summary>
        /// Same fixed unsupported reply as ScanSCHostList, for the cluster scan code.
        /// </summary>
        private byte[] ScanSCHostCluster()
        {
            FsSCVMMScanResponse stmmScanResponse = new FsSCVMMScanResponse();
            stmmScanResponse.ret_error_code = (int)FsAckErrCodeEx.FS_ACK_NODE_UNSUPPORT_ERROR;
            stmmScanResponse.scan_result_len = 0;

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ack_code = FsAckCode.FS_ACK_ERR;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_CLUSTER;

            byte[] byteAck = GetSendBytes(stmmScanResponse, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_SCAN_SCMANAGE_CLUSTER."));
            return byteAck;

        }

        /// <summary>
        /// Same fixed unsupported reply as ScanSCHostList, for the VM scan code.
        /// </summary>
        private byte[] ScanSCVMList()
        {
            {
                FsSCVMMScanResponse stmmScanResponse = new FsSCVMMScanResponse();
                stmmScanResponse.ret_error_code = (int)FsAckErrCodeEx.FS_ACK_NODE_UNSUPPORT_ERROR;
                stmmScanResponse.scan_result_len = 0;

                FsAckPacket stAckPact = new FsAckPacket();
                stAckPact.ack_code = FsAckCode.FS_ACK_ERR;
                stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_SCAN_SCMANAGE_VM;

                byte[] byteAck = GetSendBytes( stmmScanResponse, stAckPact);

                HVBLog.WriteLine(String.Format("Processed FS_CTRL_SCAN_SCMANAGE_VM."));
                return byteAck;
            }
        }

        /// <summary>
        /// Reports progress for the task whose GUID is in the request. The GUID bytes are copied
        /// into a 40-byte buffer and parsed, then looked up in both task tables, backup first. The
        /// ack is always FS_ACK_OK. A missing task shows only as FS_ACK_OBJECT_NOT_FOUND_ERROR in
        /// the task info's error_code, with every size at zero.
        /// </summary>
        private unsafe byte[] OnGetProgress(byte[] byteGUID)
        {
            FsVmDeleteTaskRequest stgetpack = new FsVmDeleteTaskRequest();
            CommonUtil2.bytecpy_s(stgetpack.task_uuid, 40, byteGUID);

            Guid TaskId = CommonUtil2.BytesToGUID(stgetpack.task_uuid, 40);
            BackManager bManager = null;
            // Enumerating the ConcurrentDictionary while other sessions add tasks does not throw;
            // an entry added during the scan may or may not be seen.
            foreach (KeyValuePair<Guid, BackManager> kvp in this.m_Tasks)
            {
                if (kvp.Key == TaskId)
                {
                    bManager = kvp.Value;
                    break;
                }
            }

            RecoverManager rManager = null;
            foreach (KeyValuePair<Guid, RecoverManager> kvp in this.m_RevTasks)
            {
                if (kvp.Key == TaskId)
                {
                    rManager = kvp.Value;
                    break;
                }
            }

            FsVmTaskInfo stVMTaskInfo = new FsVmTaskInfo();
            FsProgressInfo task_progress = new FsProgressInfo();

            // If the VM behind a backup task no longer exists, this query marks the task canceled.
            // The reply then carries only that status and zero sizes.
            if (bManager != null)
            {
                if (!bManager.IsVMExist())
                {
                    HVBLog.WriteLine(String.Format("vm is not exist, stop backup vm."));

                    bManager.SetStatus(FsTaskStatus.FS_TS_CANCELED);
                    stVMTaskInfo.task_status = (int)FsTaskStatus.FS_TS_CANCELED;
                    HVBLog.WriteLine(String.Format("vm not find when get progress,task:" + TaskId));
                }
                else
                {
                    task_progress.completed_size = (ulong)bManager.GetCompletedSize();
                    task_progress.total_size = (ulong)bManager.GetTotalSize();
                    stVMTaskInfo.task_status = (int)bManager.GetStatus();

                    // For backup tasks the task_uuid field carries the manager's serial number
                    // string, or "notconfig" when there is none. current_disk carries the snapshot
                    // creation time. Both buffers are zeroed before the strings are written into
                    // them.
                    string serialnumberstr = bManager.Getserialnumber();
                    if (serialnumberstr == null)
                        serialnumberstr = "notconfig";
                    CommonUtil2.memset(stVMTaskInfo.task_uuid, 0, 40);
                    CommonUtil2.strtobytes((char*)stVMTaskInfo.task_uuid, 40, serialnumberstr);

                    stVMTaskInfo.error_code = bManager.GetErrorCode();
                    string snapshot_create_time = bManager.GetVmSnapshotCreateTime();

                    CommonUtil2.memset(task_progress.current_disk, 0, 40);
                    CommonUtil2.strtobytes((char*)task_progress.current_disk, 40, snapshot_create_time);

                    HVBLog.WriteLine(String.Format("snapshot create time:" + snapshot_create_time));
                }
                stVMTaskInfo.task_progress = task_progress;
            }
            else if (rManager != null)
            {
                // Recovery tasks echo the request's GUID bytes in task_uuid and report sizes and
                // status without checking that the VM exists.
                task_progress.completed_size = (ulong)rManager.GetCompletedSize();
                task_progress.total_size = (ulong)rManager.GetTotalSize();

                CommonUtil2.bytecpy_s(stVMTaskInfo.task_uuid, 40, byteGUID);
                stVMTaskInfo.task_status = (int)rManager.GetStatus();
                stVMTaskInfo.task_progress = task_progress;
            }
            else
            {
                HVBLog.WriteLine(String.Format("task not find when get progress,task:" + TaskId));
                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
            }

            FsVmProgressResponse stprogress = new FsVmProgressResponse();
            stprogress.task_info = stVMTaskInfo;
            FsAckPacket stAckPact;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_TASK_PROGRESS;

            byte[] byteAck = GetSendBytes(stprogress, stAckPact);
            HVBLog.WriteLine(String.Format("Processed FS_CTRL_TASK_PROGRESS."));
            return byteAck;
        }

        /// <summary>
        /// Marks the task with this GUID as canceled, looking in the backup table first and then
        /// the recovery table, and replies with an ack only. The entry stays in its table; only its
        /// status changes. An unknown GUID gets FS_ACK_TASK_NOT_FOUND.
        /// </summary>
        private unsafe byte[] OnCancel(byte[] byteGUID)
        {
            FsVmDeleteTaskRequest stgetpack = new FsVmDeleteTaskRequest();
            CommonUtil2.bytecpy_s(stgetpack.task_uuid, 40, byteGUID);
            Guid TaskId = CommonUtil2.BytesToGUID(stgetpack.task_uuid, 40);
            BackManager bManager = null;
            foreach (KeyValuePair<Guid, BackManager> kvp in this.m_Tasks)
            {
                if (kvp.Key == TaskId)
                {
                    bManager = kvp.Value;
                    break;
                }
            }

            RecoverManager rManager = null;
            foreach (KeyValuePair<Guid, RecoverManager> kvp in this.m_RevTasks)
            {
                if (kvp.Key == TaskId)
                {
                    rManager = kvp.Value;
                    break;
                }
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            if (bManager != null)
            {
                bManager.SetStatus(FsTaskStatus.FS_TS_CANCELED);
            }
            else if (rManager != null)
            {
                rManager.SetStatus(FsTaskStatus.FS_TS_CANCELED);
            }
            else
            {
                stAckPact.ack_code = FsAckCode.FS_ACK_TASK_NOT_FOUND;
            }

            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_CANCEL_TASK;

            byte[] byteAck = GetSendBytes(null, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_CANCEL_TASK."));
            return byteAck;
        }

        /// <summary>
        /// Creates a new task GUID and returns it in an FsVmCreateTaskResponse. Nothing is stored
        /// in either task table here. The header is built inline with the same sizes as the
        /// two-argument GetSendBytes (72 plus the response size, 16 plus it, 8 plus it) but with a
        /// different magic value.
        /// </summary>
        private unsafe byte[] OnCreateJob()
        {
            {
                int responselen = Marshal.SizeOf(typeof(FsVmCreateTaskResponse));
                //包头
                byte[] headByte = ByteConvertHelper.Object2Bytes(new FsPacketHeader()
                                    {
                                        magic_num = 0x11111111,
                                        body_lenPacket = 64 + responselen + 8,
                                        body_lenModule = responselen + 16,
                                        msg_type = FsMsgType.FS_MT_ACK,
                                        len = responselen + 8
                                    }
                              );

                //CMD_VMM_CREATE_DEL_TASK_RESPONSE	ack
                byte[] Ackbyte = ByteConvertHelper.Object2Bytes(new FsAckPacket()
                                    {
                                        ack_code = FsAckCode.FS_ACK_OK,
                                        ctrl_code = (int)FsCtrlCode.FS_CTRL_CREATE_TASK
                                    }
                                );
                //CMD_VMM_CREATE_DEL_TASK_RESPONSE response
                Guid taskguid = Guid.NewGuid();
                FsVmCreateTaskResponse response = new FsVmCreateTaskResponse();
                CommonUtil2.GUIDToBytes(taskguid, response.task_info.task_uuid, 40);

                byte[] bodyByte = ByteConvertHelper.Object2Bytes(response);
                byte[] byteAck = headByte.Concat(Ackbyte).Concat(bodyByte).ToArray();
                HVBLog.WriteLine(String.Format("Processed FS_CTRL_CREATE_TASK."));
                return byteAck;
            }
        }

        /// <summary>
        /// Decides whether path lies inside the mount_lanfree folder under the common application
        /// data folder. Both sides go through Path.GetFullPath, which resolves ".." segments, and
        /// the candidate is given exactly one trailing backslash before a case-insensitive prefix
        /// test. So base\job1 and the base itself pass, base\..\other fails, and a sibling such as
        /// mount_lanfree2 fails because the base ends with a backslash. Any exception, for instance
        /// from illegal path characters, gives false.
        /// </summary>
        private static bool IsInMountBase(string path)
        {
            try
            {
                string basedir = Path.GetFullPath(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\");
                string full = Path.GetFullPath(path).TrimEnd('\\') + "\\";
                return full.StartsWith(basedir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The config struct is near 1 MB, more than Mono passes as an argument, so it goes by pointer.
        private unsafe FsAckCode DoWriteFileData(FsVmBackupConfigInfo* config_info)
        {

            // Writes file_data to config_file_name inside relative_storage_path under
            // mount_lanfree. The names are read from 256- and 128-byte fields, and forward slashes
            // become backslashes. The folder must already exist, and both the folder and the final
            // file path must pass IsInMountBase, or FS_ACK_SELECT_DIR_NOT_EXIST is returned. File
            // errors are not caught and end the session.
            string relativepath = CommonUtil2.BytesToString(config_info->relative_storage_path, 256);
            string filename = CommonUtil2.BytesToString(config_info->config_file_name, 128);
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));
            relativepath = relativepath.Replace('/', '\\');
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));

            // The path is joined by plain concatenation, so IsInMountBase below is what rejects a
            // relative path that climbs out with "..".
            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + relativepath;
            HVBLog.WriteLine(String.Format("full dir[" + backuppointpath + "]"));

            if (!IsInMountBase(backuppointpath) || !System.IO.Directory.Exists(backuppointpath))
            {
                HVBLog.WriteLine(String.Format("full dir[" + backuppointpath + "] is not exist"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }

            string fullpath = backuppointpath + "\\" + filename;
            // The file name is checked on its own because a name containing ".." could leave the
            // folder even when the folder itself passed.
            if (!IsInMountBase(fullpath))
            {
                HVBLog.WriteLine(String.Format("full file[" + fullpath + "] is invalid"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }
            // One earlier copy is kept: point.xml becomes point.xmlback, replacing any older
            // point.xmlback, so only the latest previous version survives.
            if (System.IO.File.Exists(fullpath))
            {
                //本地文件已经存在，先把已有的文件进行rename
                string backupfilename = fullpath + "back";
                HVBLog.WriteLine(String.Format("full file[" + fullpath + "] is exist, overwrite it"));
                if (System.IO.File.Exists(backupfilename))
                {
                    System.IO.File.Delete(backupfilename);
                }
                System.IO.File.Move(fullpath, backupfilename);
            }

            FileStream fs = System.IO.File.Create(fullpath);
            // The text is taken from up to 1047000 bytes of file_data and re-encoded as UTF-8.
            // data_len is not consulted, so how much is written depends on the string alone.
            string filedata = CommonUtil2.BytesToString(config_info->file_data, 1047000);

            byte[] newdata = System.Text.Encoding.UTF8.GetBytes(filedata);
            fs.Write(newdata, 0, newdata.Length);
            fs.Flush(true); //确保缓存数据写入磁盘
            fs.Close();

            return FsAckCode.FS_ACK_OK;
        }


        /// <summary>
        /// Applies the same mount-folder and existence checks as DoWriteFileData, then loads the
        /// named backup point XML. Known child elements of the BackupPointInfo root are copied into
        /// backuppoint_info. Unknown elements are ignored, and fields with no element keep the
        /// caller's values. Numbers go through Int32.Parse or Int64.Parse, so a malformed number, a
        /// missing root element or unreadable XML throws out of the handler and ends the session.
        /// </summary>
        private unsafe FsAckCode DoParseLocalPointInfo(FsVmBackupConfigInfo* config_info, ref localBackupPointInfo backuppoint_info)
        {

            string relativepath = CommonUtil2.BytesToString(config_info->relative_storage_path, 256);
            string filename = CommonUtil2.BytesToString(config_info->config_file_name, 128);
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));
            relativepath = relativepath.Replace('/', '\\');
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));


            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + relativepath;

            if (!IsInMountBase(backuppointpath) || !System.IO.Directory.Exists(backuppointpath))
            {
                HVBLog.WriteLine(String.Format("full dir[" + backuppointpath + "] is not exist"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }

            string fullpath = backuppointpath + "\\" + filename;
            if (!IsInMountBase(fullpath) || !System.IO.File.Exists(fullpath))
            {
                HVBLog.WriteLine(String.Format("full file[" + fullpath + "] is not exist"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }


            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external resources that the document references are not fetched
            // while it loads.
            xmldoc.XmlResolver = null;
            xmldoc.Load(fullpath);
            XmlNodeList fields = xmldoc.SelectSingleNode("BackupPointInfo").ChildNodes;
            foreach (XmlNode field in fields)
            {
                if (field.Name == "bk_timestamp")
                    backuppoint_info._bk_timestamp = Int64.Parse(field.InnerText);
                else if (field.Name == "task_id")
                    backuppoint_info._task_id = Int32.Parse(field.InnerText);
                else if (field.Name == "bk_type")
                    backuppoint_info._bk_type = Int32.Parse(field.InnerText);
                else if (field.Name == "compress_format")
                {
                    // The literal text "null_value" maps to 1 instead of being parsed.
                    string compress_format = field.InnerText;
                    if (compress_format == "null_value")
                    {
                        backuppoint_info._compress_format = 1;
                    }
                    else
                    {
                        backuppoint_info._compress_format = Int32.Parse(field.InnerText);
                    }
                }
                else if (field.Name == "storage_format")
                    backuppoint_info._storage_format = Int32.Parse(field.InnerText);
                else if (field.Name == "bk_mode")
                    backuppoint_info._bk_mode = Int32.Parse(field.InnerText);
                else if (field.Name == "vm_size")
                    backuppoint_info._vm_size = Int64.Parse(field.InnerText);
                else if (field.Name == "vm_uuid")
                    backuppoint_info._vm_uuid = field.InnerText;
                else if (field.Name == "vm_name")
                    backuppoint_info._vm_name = field.InnerText;
                else if (field.Name == "host_ip")
                    backuppoint_info._host_ip = field.InnerText;
                else if (field.Name == "vc_ip")
                    backuppoint_info._vc_ip = field.InnerText;
                else if (field.Name == "user_uuid")
                    backuppoint_info._user_uuid = field.InnerText;
                else if (field.Name == "user_name")
                    backuppoint_info._user_name = field.InnerText;
                else if (field.Name == "BackupPointUuid")
                    backuppoint_info._bk_uuid = field.InnerText;
                else if (field.Name == "full_storage_path")
                {
                    // "null_value" becomes an empty path.
                    if (field.InnerText == "null_value")
                    {
                        backuppoint_info._full_storage_path = "";
                    }
                    else
                    {
                        backuppoint_info._full_storage_path = field.InnerText;
                    }

                    // Reading full_storage_path also puts "notconfig" in _lun_path if it is still
                    // empty, while snap_label writes _lun_path directly. The result depends on
                    // element order: a snap_label after full_storage_path replaces "notconfig",
                    // and one before it is kept.
                    if (backuppoint_info._lun_path.Length == 0)
                    {
                        backuppoint_info._lun_path = "notconfig";
                    }

                }
                else if (field.Name == "transport_mode")
                    backuppoint_info._transport_mode = Int32.Parse(field.InnerText);
                else if (field.Name == "serialnumber")
                    backuppoint_info._serialnumber = field.InnerText;
                else if (field.Name == "snap_label")
                    backuppoint_info._lun_path = field.InnerText;
                else if (field.Name == "BackupFinishFlag")
                {
                    backuppoint_info._is_finish = Int32.Parse(field.InnerText);
                }

            }

            return FsAckCode.FS_ACK_OK;
        }

        /// <summary>
        /// Answers FS_CTRL_GET_BACKUPPOINT_INFO by parsing the backup point XML and copying the
        /// values into a fixed-layout FsVmBackupPointInfo. The ack code is the parse result, so a
        /// missing folder or file still returns a full response with empty fields.
        /// </summary>
        private unsafe byte[] OnGetConfigFileData(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupConfigInfo config_info = (FsVmBackupConfigInfo)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmBackupConfigInfo));

            localBackupPointInfo config_point_info;
            // Every field is set first because the struct is passed by ref, which needs it
            // definitely assigned. These are also the values sent for anything the XML lacks, and
            // the parser never fills _parent_bk_uuid, _vm_storage_path or _bk_flag, so those
            // always go out empty or zero.
            config_point_info._bk_flag = config_point_info._vm_size = config_point_info._bk_timestamp = 0;
            config_point_info._compress_format = config_point_info._bk_type = config_point_info._task_id =
            config_point_info._transport_mode = config_point_info._storage_format = config_point_info._is_finish =
            config_point_info._bk_mode = 0;

            config_point_info._snap_label = config_point_info._serialnumber =
            config_point_info._vm_uuid = config_point_info._parent_bk_uuid = config_point_info._bk_uuid =
            config_point_info._vc_ip = config_point_info._host_ip = config_point_info._vm_name =
            config_point_info._user_uuid = config_point_info._user_name = config_point_info._vm_storage_path =
            config_point_info._lun_path = config_point_info._full_storage_path = "";


            errcode = DoParseLocalPointInfo(&config_info, ref config_point_info);

            FsVmBackupPointInfo response_point_info = new FsVmBackupPointInfo();
            // Strings are encoded with Encoding.Default, the system ANSI code page, not UTF-8,
            // before being copied into the 128- or 256-byte fields.
            CommonUtil2.bytecpy_s(response_point_info._bk_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._bk_uuid));
            CommonUtil2.bytecpy_s(response_point_info._parent_bk_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._parent_bk_uuid));
            CommonUtil2.bytecpy_s(response_point_info._vm_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vm_uuid));
            CommonUtil2.bytecpy_s(response_point_info._vm_name, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vm_name));
            CommonUtil2.bytecpy_s(response_point_info._host_ip, 128, System.Text.Encoding.Default.GetBytes(config_point_info._host_ip));
            CommonUtil2.bytecpy_s(response_point_info._vc_ip, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vc_ip));
            CommonUtil2.bytecpy_s(response_point_info._vm_storage_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._vm_storage_path));
            CommonUtil2.bytecpy_s(response_point_info._user_name, 128, System.Text.Encoding.Default.GetBytes(config_point_info._user_name));
            CommonUtil2.bytecpy_s(response_point_info._user_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._user_uuid));
            CommonUtil2.bytecpy_s(response_point_info._full_storage_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._full_storage_path));
            CommonUtil2.bytecpy_s(response_point_info._lun_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._lun_path));

            response_point_info._bk_timestamp = config_point_info._bk_timestamp;
            response_point_info._task_id = config_point_info._task_id;
            response_point_info._bk_type = config_point_info._bk_type;
            response_point_info._compress_format = config_point_info._compress_format;
            response_point_info._storage_format = config_point_info._storage_format;
            response_point_info._transport_mode = config_point_info._transport_mode;
            response_point_info._bk_mode = config_point_info._bk_mode;
            response_point_info._vm_size = config_point_info._vm_size;
            response_point_info._bk_flag = config_point_info._bk_flag;
            response_point_info._finish_flag = config_point_info._is_finish;


            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_INFO;
            stAckPact.ack_code = errcode;

            byte[] byteAck = GetSendBytes(response_point_info, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_available_AGENT_FC_TARGET."));
            return byteAck;
        }

        /// <summary>
        /// Reports the total disk size of the VM whose UUID is in target_vm_uuid. If
        /// VirtualMachine.InitService fails, the ack is FS_ACK_CREATE_VM_FAILED and the size stays
        /// 0; otherwise GetDriverDisksInfo supplies the total.
        /// </summary>
        private unsafe byte[] OnGetVmDiskSize(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            HypervFsVmGetInfoRequest info = (HypervFsVmGetInfoRequest)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(HypervFsVmGetInfoRequest));
            string uuid = CommonUtil2.BytesToString(info.target_vm_uuid, 128);

            ulong disk_total_size = 0;
            VirtualMachine hypervVm = new VirtualMachine(uuid);
            if (!hypervVm.InitService())
            {
                HVBLog.WriteLine(String.Format("init virtualMachine entry{0} failed", uuid));
                errcode = FsAckCode.FS_ACK_CREATE_VM_FAILED;
            }
            else
            {
                hypervVm.GetDriverDisksInfo(out disk_total_size);
                HVBLog.WriteLine(String.Format("get vm disk total size {0}", disk_total_size));
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_VM_INFO;
            stAckPact.ack_code = errcode;

            HypervFsVmGetInfoResponse info_response = new HypervFsVmGetInfoResponse();
            info_response.disk_total_size = disk_total_size;

            byte[] byteAck = GetSendBytes(info_response, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_VM_INFO."));
            return byteAck;


        }

        /// <summary>
        /// Treats a backup point as present when its folder under mount_lanfree exists and holds at
        /// least two files directly inside it. Files in subfolders are not counted. The same result
        /// code goes into both the ack and ret_error_code, and an out-of-base or missing folder
        /// also gives FS_ACK_SELECT_DIR_NOT_EXIST.
        /// </summary>
        private unsafe byte[] OnCheckLanfreePointExist(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupConfigInfo config_info = (FsVmBackupConfigInfo)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmBackupConfigInfo));

            
            string relativepath = CommonUtil2.BytesToString(config_info.relative_storage_path, 256);

            long filesize = 0;

            relativepath.Replace('/', '\\');
            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + relativepath;
            
            if (!IsInMountBase(backuppointpath) || !System.IO.Directory.Exists(backuppointpath))
            {
                HVBLog.WriteLine(String.Format(" dir[" + backuppointpath + "] not exist"));
                errcode = FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }
            else
            {
                int len = 0;

                System.IO.DirectoryInfo root = new DirectoryInfo(backuppointpath);
                foreach (FileInfo f in root.GetFiles())
                {    // 遍历文件夹
                    filesize += f.Length;
                    ++len;
                }
                if (len < 2)//1 is point.xml,2-->can find disks
                {
                    errcode = FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
                }
                else
                {
                    errcode = FsAckCode.FS_ACK_OK;
                }
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_CHECK_BACKUPPOINT_EXIST;
            stAckPact.ack_code = errcode;
            FsVmMountLunInfoResponse mountinfo_response = new FsVmMountLunInfoResponse();
            mountinfo_response.ret_error_code = (int)errcode;

            byte[] byteAck = GetSendBytes(mountinfo_response, stAckPact);
            
            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_available_AGENT_FC_TARGET."));
            return byteAck;
        }

        /// <summary>
        /// Returns the total size of the files directly inside the backup point folder as _vm_size,
        /// in an FsVmBackupPointInfo that is otherwise empty. Two files of 1,024 and 4,096 bytes
        /// give 5,120. A missing or out-of-base folder is only logged and reported as size 0, and
        /// the ack is FS_ACK_OK in every case.
        /// </summary>
        private unsafe byte[] OnGetLanfreePointSize(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupConfigInfo config_info = (FsVmBackupConfigInfo)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmBackupConfigInfo));


            string relativepath = CommonUtil2.BytesToString(config_info.relative_storage_path, 256);

            long filesize = 0;

            relativepath.Replace('/', '\\');
            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + relativepath;

            if (!IsInMountBase(backuppointpath) || !System.IO.Directory.Exists(backuppointpath))
            {
                HVBLog.WriteLine(String.Format(" dir[" + backuppointpath + "] not exist"));
            }
            else
            {
                System.IO.DirectoryInfo root = new DirectoryInfo(backuppointpath);
                foreach (FileInfo f in root.GetFiles())
                {    // 遍历文件夹
                    filesize += f.Length;
                }
            }

            localBackupPointInfo config_point_info;
            config_point_info._bk_flag = config_point_info._vm_size = config_point_info._bk_timestamp = 0;
            config_point_info._compress_format = config_point_info._bk_type = config_point_info._task_id =
            config_point_info._transport_mode = config_point_info._storage_format = config_point_info._is_finish =
            config_point_info._bk_mode = 0;

            config_point_info._snap_label = config_point_info._serialnumber =
            config_point_info._vm_uuid = config_point_info._parent_bk_uuid = config_point_info._bk_uuid =
            config_point_info._vc_ip = config_point_info._host_ip = config_point_info._vm_name =
            config_point_info._user_uuid = config_point_info._user_name = config_point_info._vm_storage_path =
            config_point_info._lun_path = config_point_info._full_storage_path = "";

            FsVmBackupPointInfo response_point_info = new FsVmBackupPointInfo();
            CommonUtil2.bytecpy_s(response_point_info._bk_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._bk_uuid));
            CommonUtil2.bytecpy_s(response_point_info._parent_bk_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._parent_bk_uuid));
            CommonUtil2.bytecpy_s(response_point_info._vm_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vm_uuid));
            CommonUtil2.bytecpy_s(response_point_info._vm_name, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vm_name));
            CommonUtil2.bytecpy_s(response_point_info._host_ip, 128, System.Text.Encoding.Default.GetBytes(config_point_info._host_ip));
            CommonUtil2.bytecpy_s(response_point_info._vc_ip, 128, System.Text.Encoding.Default.GetBytes(config_point_info._vc_ip));
            CommonUtil2.bytecpy_s(response_point_info._vm_storage_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._vm_storage_path));
            CommonUtil2.bytecpy_s(response_point_info._user_name, 128, System.Text.Encoding.Default.GetBytes(config_point_info._user_name));
            CommonUtil2.bytecpy_s(response_point_info._user_uuid, 128, System.Text.Encoding.Default.GetBytes(config_point_info._user_uuid));
            CommonUtil2.bytecpy_s(response_point_info._full_storage_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._full_storage_path));
            CommonUtil2.bytecpy_s(response_point_info._lun_path, 256, System.Text.Encoding.Default.GetBytes(config_point_info._lun_path));

            response_point_info._bk_timestamp = config_point_info._bk_timestamp;
            response_point_info._task_id = config_point_info._task_id;
            response_point_info._bk_type = config_point_info._bk_type;
            response_point_info._compress_format = config_point_info._compress_format;
            response_point_info._storage_format = config_point_info._storage_format;
            response_point_info._transport_mode = config_point_info._transport_mode;
            response_point_info._bk_mode = config_point_info._bk_mode;
            response_point_info._vm_size = filesize;
            response_point_info._bk_flag = config_point_info._bk_flag;
            response_point_info._finish_flag = config_point_info._is_finish;

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_BACKUPPOINT_SIZE;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            byte[] byteAck = GetSendBytes(response_point_info, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_available_AGENT_FC_TARGET."));
            return byteAck;
        }

        /// <summary>
        /// Applies the same path checks as DoWriteFileData, then reads the whole named file. It
        /// returns the text decoded as UTF-8 together with its length in bytes. out_data_len counts
        /// bytes, not characters, so multibyte UTF-8 text gives a length larger than
        /// out_data_body.Length. When a check fails, both outputs keep the caller's values.
        /// </summary>
        private unsafe FsAckCode DoReadFileData(FsVmBackupConfigInfo* config_info, ref string out_data_body, ref int out_data_len)
        {

            string relativepath = CommonUtil2.BytesToString(config_info->relative_storage_path, 256);
            string filename = CommonUtil2.BytesToString(config_info->config_file_name, 128);
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));
            relativepath = relativepath.Replace('/', '\\');
            HVBLog.WriteLine(String.Format("relative dir[" + relativepath + "] file name[" + filename + "]"));

            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + relativepath;
            if (!IsInMountBase(backuppointpath) || !System.IO.Directory.Exists(backuppointpath))
            {
                HVBLog.WriteLine(String.Format("full dir[" + backuppointpath + "] is not exist"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }

            string fullpath = backuppointpath + "\\" + filename;
            if (!IsInMountBase(fullpath) || !System.IO.File.Exists(fullpath))
            {
                HVBLog.WriteLine(String.Format("full file[" + fullpath + "] is not exist"));
                return FsAckCode.FS_ACK_SELECT_DIR_NOT_EXIST;
            }

            FileStream fs = new FileStream(fullpath, FileMode.Open);

            int len = (int)fs.Length;
            byte[] byteArray = new byte[len];
            fs.Read(byteArray, 0, byteArray.Length);
            fs.Close();

            out_data_body = System.Text.Encoding.UTF8.GetString(byteArray);
            out_data_len = len;

            return FsAckCode.FS_ACK_OK;
        }

        /// <summary>
        /// Returns the file's contents in an FsVmBackupConfigInfo that echoes the request's file
        /// name and relative path, with data_len set to the byte count. When the path checks fail,
        /// file_data and data_len stay empty and the ack carries FS_ACK_SELECT_DIR_NOT_EXIST. The
        /// text is re-encoded to UTF-8 into the 1047000-byte field, and the whole of it is written
        /// to the log.
        /// </summary>
        private unsafe byte[] OnReadConfigFileData(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupConfigInfo config_info = (FsVmBackupConfigInfo)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmBackupConfigInfo));

            string out_data_body = "";
            int out_data_len = 0;
            errcode = DoReadFileData(&config_info, ref out_data_body, ref out_data_len);

            FsVmBackupConfigInfo response_config_info = new FsVmBackupConfigInfo();
            response_config_info.data_len = out_data_len;
            CommonUtil2.bytecpy_s(response_config_info.config_file_name, 128, CommonUtil2.ToByteArray(config_info.config_file_name, 128));
            CommonUtil2.bytecpy_s(response_config_info.relative_storage_path, 256, CommonUtil2.ToByteArray(config_info.relative_storage_path, 256));

            CommonUtil2.bytecpy_s(response_config_info.file_data, 1047000, System.Text.Encoding.UTF8.GetBytes(out_data_body));

            HVBLog.WriteLine(out_data_body);

            HVBLog.WriteLine(String.Format("len" + out_data_len));


            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_READ_CONFIG_FILE;
            stAckPact.ack_code = errcode;
            byte[] byteAck = GetSendBytes(response_config_info, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_READ_CONFIG_FILE."));
            return byteAck;
        }

        /// <summary>
        /// Writes the config file through DoWriteFileData and reports its result in the ack code.
        /// ret_error_code in the body is always 1, so the ack code is the field that tells success
        /// from failure.
        /// </summary>
        private unsafe byte[] OnWriteConfigFileData(ref byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupConfigInfo config_info = (FsVmBackupConfigInfo)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmBackupConfigInfo));
            // &config_info points at a local struct on the stack, so no fixed block is needed for
            // the pointer.
            errcode = DoWriteFileData(&config_info);

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_WRITE_CONFIG_FILE;
            stAckPact.ack_code = errcode;

            FsVmMountLunInfoResponse mountinfo_response = new FsVmMountLunInfoResponse();
            mountinfo_response.ret_error_code = 1;

            byte[] byteAck = GetSendBytes(mountinfo_response, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_available_AGENT_FC_TARGET."));
            return byteAck;
        }

        /// <summary>
        /// Asks FCManage.FCGetavailableTarget for this agent's FC adapter; a non-zero return gives
        /// FS_ACK_ERR. The node WWN goes into target_name and the adapter name into adapter_name,
        /// each taken as 256 bytes and copied into a 128-byte field. On failure they carry whatever
        /// the call left in adapterinfo.
        /// </summary>
        private unsafe byte[] OnGetavailableTarget(byte[] bytesLunInfo)
        {
            int ret = 0;
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            HVBackup.AdapterInfo adapterinfo=new HVBackup.AdapterInfo();
            if ((ret = HVBackup.FCManage.FCGetavailableTarget(ref adapterinfo)) != 0)
            {
                HVBLog.WriteLine("get agent available target failed");
                errcode = FsAckCode.FS_ACK_ERR;
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_available_AGENT_FC_TARGET;
            stAckPact.ack_code = errcode;
            FsVmAgentAdapterResponse response=new FsVmAgentAdapterResponse();
            CommonUtil2.bytecpy_s(response.target_name, 128, CommonUtil2.ToByteArray(adapterinfo.node_wwn,256));
            CommonUtil2.bytecpy_s(response.adapter_name, 128, CommonUtil2.ToByteArray( adapterinfo.adapter_name,256));
            byte[] byteAck = GetSendBytes(response, stAckPact);
           
            HVBLog.WriteLine(String.Format("Processed FS_CTRL_GET_available_AGENT_FC_TARGET."));
            return byteAck;
        }

        /// <summary>
        /// Unmounts LUN mount_lun_number of target_name from relative_mount_dir under
        /// mount_lanfree, always passing an empty string as the first FCManage argument. A missing
        /// folder is only logged and the unmount is still tried. A folder outside the base is
        /// refused with ret -1. FCManage's return code goes back in ret_error_code, and any
        /// non-zero value also makes the ack FS_ACK_ERR.
        /// </summary>
        private unsafe byte[] OnUmountFcLun(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmMountLunInfoRequest info = (FsVmMountLunInfoRequest)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmMountLunInfoRequest));
            int ret = 0;
            //调用HVBackup的接口
            string itd = "";
            string target_name = CommonUtil2.BytesToString(info.target_name, 128);
            string backup_dir_subfix = CommonUtil2.BytesToString(info.relative_mount_dir, 512);
            int  lunnumber=info.mount_lun_number;
            
            string mount_dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + backup_dir_subfix;
            if (!System.IO.Directory.Exists(mount_dir))
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] is not exist", mount_dir));
            }

            if (!IsInMountBase(mount_dir))
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] is invalid", mount_dir));
                ret = -1;
                errcode = FsAckCode.FS_ACK_ERR;
            }
            else if ((ret = HVBackup.FCManage.FCUmountFromAgent(itd, target_name, mount_dir, lunnumber)) != 0)
            {
                HVBLog.WriteLine("umount lun[" + lunnumber + "] target[" + target_name + "] mount dir[" + mount_dir + "] failed");
                errcode = FsAckCode.FS_ACK_ERR;
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_UMOUNT_FC_LUN;
            stAckPact.ack_code = errcode;
            FsVmMountLunInfoResponse mountinfo_response=new FsVmMountLunInfoResponse();
            mountinfo_response.ret_error_code = ret;
            byte[] byteAck = GetSendBytes(mountinfo_response, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_MOUNT_FC_LUN."));
            return byteAck;
        }

        /// <summary>
        /// Mounts LUN mount_lun_number of target_name onto a folder under mount_lanfree, creating
        /// the folder when it is missing. Formatting is asked for only when need_format is exactly
        /// 1, and no_disk is always passed as true. Results follow OnUmountFcLun: -1 for a folder
        /// outside the base, otherwise FCManage's return code, with FS_ACK_ERR when that is
        /// non-zero.
        /// </summary>
        private unsafe byte[] OnMountFcLun(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmMountLunInfoRequest info = (FsVmMountLunInfoRequest)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmMountLunInfoRequest));
            int ret = 0;
            //调用HVBackup的接口
            string itd = "";
            string target_name = CommonUtil2.BytesToString(info.target_name, 128);
            string backup_dir_subfix = CommonUtil2.BytesToString(info.relative_mount_dir, 512);
            int  lunnumber=info.mount_lun_number;
            bool need_format=false;
            HVBackup.MountRet mount_result = default(HVBackup.MountRet);
            bool no_disk = true;
           if(info.need_format == 1)
          {
                need_format = true;
          }

            string mount_dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + backup_dir_subfix;
            if (!IsInMountBase(mount_dir))
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] is invalid", mount_dir));
                ret = -1;
                errcode = FsAckCode.FS_ACK_ERR;
            }
            else
            {
                if (!System.IO.Directory.Exists(mount_dir))
                {
                    System.IO.Directory.CreateDirectory(mount_dir);
                }

                if ((ret = HVBackup.FCManage.FCMountLunToAgent(itd, target_name, mount_dir, lunnumber, need_format, ref mount_result, no_disk)) != 0)
                {
                    HVBLog.WriteLine("mount lun[" + lunnumber + "] target[" + target_name + "] mount dir[" + mount_dir + "] failed");
                    errcode = FsAckCode.FS_ACK_ERR;
                }
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_MOUNT_FC_LUN;
            stAckPact.ack_code = errcode;
            FsVmMountLunInfoResponse mountinfo_response=new FsVmMountLunInfoResponse();
            mountinfo_response.ret_error_code = ret;
            byte[] byteAck = GetSendBytes(mountinfo_response, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_MOUNT_FC_LUN."));
            return byteAck;

        }

        /// <summary>
        /// Checks whether the LUN is mounted, using only the first segment of relative_mount_dir.
        /// For "job1/vm2/p3" the slashes become backslashes, the split gives "job1", and the folder
        /// checked is mount_lanfree\job1. An invalid or missing folder gives FS_ACK_ERR with
        /// ret_error_code 0, since ret is set only by the FCManage call. The mount path that
        /// FCIsLunMOunted reports is not returned.
        /// </summary>
        private unsafe byte[] OnCheckIsLunMounted(byte[] bytesLunInfo)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmMountLunInfoRequest info = (FsVmMountLunInfoRequest)ByteConvertHelper.Bytes2Object(bytesLunInfo, typeof(FsVmMountLunInfoRequest));
            int ret = 0;
            //调用HVBackup的接口
            string itd = "";
            string target_name = CommonUtil2.BytesToString(info.target_name, 128);
            string backup_dir_subfix = CommonUtil2.BytesToString(info.relative_mount_dir, 512);
            int lunnumber = info.mount_lun_number;
            backup_dir_subfix = backup_dir_subfix.Replace('/', '\\');
            string[] sArray = backup_dir_subfix.Split(new char[]{'\\'});

            HVBLog.WriteLine(String.Format("the lanfree task storage dir is" + backup_dir_subfix));

            string mount_dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + sArray[0];
            string lun_mount_path = "";
            if (!IsInMountBase(mount_dir))
            {
                HVBLog.WriteLine(String.Format("the dir " + mount_dir + " is invalid"));
                errcode = FsAckCode.FS_ACK_ERR;
            }
            else if (!System.IO.Directory.Exists(mount_dir))
            {
                HVBLog.WriteLine(String.Format("the dir " + mount_dir +" is not exist"));
                errcode = FsAckCode.FS_ACK_ERR;
            }
            else if ((ret = HVBackup.FCManage.FCIsLunMOunted(itd, target_name, mount_dir, lunnumber, ref lun_mount_path)) != 0)
            {
                HVBLog.WriteLine(" lun[" + lunnumber + "] target[" + target_name + "] mount dir[" + mount_dir + "] is not mounted");
                errcode = FsAckCode.FS_ACK_ERR;
            }

            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_CHECK_FC_LUN_IS_MOUNTED;
            stAckPact.ack_code = errcode;
            FsVmMountLunInfoResponse mountinfo_response = new FsVmMountLunInfoResponse();
            mountinfo_response.ret_error_code = ret;
            byte[] byteAck = GetSendBytes(mountinfo_response, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_MOUNT_FC_LUN."));
            return byteAck;
        }


        /// <summary>
        /// Builds a backup task from an FsVmBackupRequest: one BackManager for the task GUID, and
        /// one AddBackupTask call per VM described in vm_infos. A missing VM or a failing
        /// AddBackupTask returns an error ack at once, and that manager is not stored in m_Tasks.
        /// The reply reports status FS_TS_WAITTING and the manager's total size.
        /// </summary>
        private unsafe byte[] OnAddBackup(byte[] bytesbackupDetail)
        {
            {
                FsVmInfo stVMInfo = new FsVmInfo();
                FsVmTaskInfo stTaskInfo = new FsVmTaskInfo();

                /*unpack the buffer to stucture*/
                FsVmBackupRequest stBackupRequest = (FsVmBackupRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmBackupRequest));
                
                /*获得任务guid，并创建对应任务的backmanager类对象*/
                Guid TaskId = CommonUtil2.BytesToGUID(stBackupRequest.task_uuid, 40);
                HVBLog.WriteLine(String.Format("task guid:"+TaskId.ToString()));
                /*create and intialize a backup server*/
                BackManager bServer = BackManager.CreateInstance(TaskId);

                int backup_mode = stBackupRequest.mode;
                /*for every vm, we have to  analysetask config info then init then config back server*/

                for (int i = 0; i < stBackupRequest.vm_count; i++)
                {
                    stVMInfo.link_length = 0;
                    stVMInfo.lun_number = -1;
                    stVMInfo.compress_mode = 0;
                    // vm_infos is a packed array of marshalled FsVmInfo structs, so VM i takes
                    // bytes i*length through (i+1)*length-1. With a length of 600, the third VM (i
                    // = 2) is copied from bytes 1200 to 1799.
                    int length = Marshal.SizeOf(stVMInfo);
                    byte[] byteVMInfo = new byte[length];
                    for (int j = 0; j < length; j++)
                        byteVMInfo[j] = stBackupRequest.vm_infos[i * length + j];
                    stVMInfo = (FsVmInfo)ByteConvertHelper.Bytes2Object(byteVMInfo, stVMInfo.GetType());
                    Guid VMId = CommonUtil2.BytesToGUID(stVMInfo.vm_uuid, 40);
                    if (!VirtualMachine.IsVMExist(VMId.ToString()))
                    {
                        return OnReturnErrorMsgACK(FsCtrlCode.FS_CTRL_BACKUP, FsAckCode.FS_ACK_VM_NOT_FOUND);
                    }


                    // The backup folder is upload_url followed directly by the VM's
                    // backup_storage_path with no separator added, so the sender must supply one.
                    string backupdir = CommonUtil2.BytesToString(stBackupRequest.upload_url, 256) + CommonUtil2.BytesToString(stVMInfo.backup_storage_path, 256);
                    string restoredir = CommonUtil2.BytesToString(stVMInfo.recover_path, 256);
                    if (backup_mode == 1)
                    {
                        //直通映射模式下，由于该路径已经挂载到硬盘目录上，不需要重新挂载，直接进入即可
                        backupdir = restoredir;
                    }

                    string lanfree_target = CommonUtil2.BytesToString(stVMInfo.target_wwn, 128);
                    int lanfree_lun_number = stVMInfo.lun_number;
                    string lunserialnumber = CommonUtil2.BytesToString(stVMInfo.last_link_name, 256);

                    // The VM id is passed upper-case, and the serial-number argument is taken from
                    // the last_link_name field.
                    FsAckCode errcode = bServer.AddBackupTask(VMId.ToString().ToUpper(), backupdir, backup_mode, lunserialnumber, stVMInfo.link_length, lanfree_target, lanfree_lun_number, stVMInfo.compress_mode);
                    if (errcode != FsAckCode.FS_ACK_OK)
                    {
                        return OnReturnErrorMsgACK(FsCtrlCode.FS_CTRL_BACKUP, errcode);
                    }
                }

                // Reached only when every VM was accepted. Add throws ArgumentException if the
                // GUID is already in the table, which ends the session without a reply.
                this.m_Tasks.Add(TaskId, bServer);

                /*打包完成(Success)并返回性加网元系统和VM主机信息包括VM的路径等信息*/
                stTaskInfo.error_code = 0;
                CommonUtil2.memcpy_s(stTaskInfo.task_uuid, 40, stBackupRequest.task_uuid, 40);
                stTaskInfo.task_status = (int)FsTaskStatus.FS_TS_WAITTING;
                stTaskInfo.error_code = 0;

                // total_size and disk_total_size both get the whole task's total, and both
                // completed counters start at 0.
                stTaskInfo.task_progress.total_size = (ulong)bServer.GetTotalSize();
                stTaskInfo.task_progress.completed_size = 0;

                CommonUtil2.memset(stTaskInfo.task_progress.current_disk, 0, 40);
                stTaskInfo.task_progress.disk_total_size = (ulong)bServer.GetTotalSize();
                stTaskInfo.task_progress.disk_completed_size = 0;

                FsAckPacket stAckPact;
                stAckPact.ack_code = FsAckCode.FS_ACK_OK;
                stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_BACKUP;

                FsVmBackupResponse stVMresponse = new FsVmBackupResponse();
                stVMresponse.task_info = stTaskInfo;

                byte[] byteAck = GetSendBytes(stVMresponse, stAckPact);

                HVBLog.WriteLine(String.Format("Processed FS_CTRL_BACKUP."));
                return byteAck;
            }
        }

        /// <summary>
        /// Builds a reply with no ack packet: the header followed only by the marshalled response.
        /// Each header field is 8 less than in the two-argument overload, matching the missing ack:
        /// body_lenPacket is 64 plus the size, body_lenModule 8 plus it and len the size itself. A
        /// 24-byte response gives 88, 32 and 24.
        /// </summary>
        private byte[] GetSendBytes(Object response)
        {
            int respSize = Marshal.SizeOf(response);
            FsPacketHeader stHeader = new FsPacketHeader();
            stHeader.magic_num = 0xFEFCFEFC;
            stHeader.body_lenPacket = 64 + respSize;
            stHeader.body_lenModule = 8 + respSize;
            stHeader.msg_type = FsMsgType.FS_MT_ACK;
            stHeader.len = respSize;
            byte[] bytes_stAckPact = ByteConvertHelper.Object2Bytes(response);
            byte[] headerByte = ByteConvertHelper.Object2Bytes(stHeader);
            return headerByte.Concat(bytes_stAckPact).ToArray();
        }

        /// <summary>
        /// Starts a recovery task, passing the request's operation value. A GUID found in the
        /// backup table is accepted with no action taken. The reply is a bare FsVmDataProcessInfo
        /// with error_code 0, or FS_ACK_OBJECT_NOT_FOUND_ERROR when neither table has the GUID.
        /// </summary>
        private unsafe byte[] OnStartTask(byte[] bytesbackupDetail)
        {
            /*unpack the buffer to stucture*/
            FsVmRWDataRequest Task = (FsVmRWDataRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmRWDataRequest));
            Guid TaskId = CommonUtil2.BytesToGUID(Task.task_uuid, 40);
            Int32 operation = Task.operation;

            BackManager bManager = null;
            foreach (KeyValuePair<Guid, BackManager> kvp in this.m_Tasks)
            {
                if (kvp.Key == TaskId)
                {
                    bManager = kvp.Value;
                    break;
                }
            }

            RecoverManager rManager = null;
            foreach (KeyValuePair<Guid, RecoverManager> kvp in this.m_RevTasks)
            {
                if (kvp.Key == TaskId)
                {
                    rManager = kvp.Value;
                    break;
                }
            }

            FsVmDataProcessInfo stVMTaskInfo = new FsVmDataProcessInfo();
            stVMTaskInfo.error_code = 0;
            if (bManager != null)
            {
            }
            else if (rManager != null)
            {
                rManager.StartRecoveryTask(operation);
            }
            else
            {
                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                System.Console.WriteLine("task not find," + TaskId);
            }

            byte[] byteAck = GetSendBytes(stVMTaskInfo);

            HVBLog.WriteLine(String.Format("Processed OnStartTask. "));
            return byteAck;

        }

        /// <summary>
        /// Takes no request data. error_code is 0 when VirtualMachine.CheckSnapshotMergeFinish
        /// reports the merge finished, and FS_ACK_MERGE_IN_PROGRESS_ERROR otherwise.
        /// </summary>
        private byte[] OnGetSnapshotMergeStatus()
        {

            FsVmDataProcessInfo stVMTaskInfo = new FsVmDataProcessInfo();
            stVMTaskInfo.error_code = 0;

            /*检查src snap是否加到根节点上*/
            if (!VirtualMachine.CheckSnapshotMergeFinish())
            {
                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_MERGE_IN_PROGRESS_ERROR;
            }


            byte[] byteAck = GetSendBytes(stVMTaskInfo);

            HVBLog.WriteLine(String.Format("Processed OnStartTask. "));
            return byteAck;
        }

        /// <summary>
        /// Reads the storage path from upload_url of an FsVmBackupRequest and returns the free
        /// bytes of the volume holding it in retlen. error_code is 1 when GetFreeSpaceOfPathInBytes
        /// fails, and retlen is then 0 because retLen started at 0.
        /// </summary>
        private unsafe byte[] OnGetRecoveryStorageFreeSpace(byte[] bytesbackupDetail)
        {
            bool ret= false;
            /*unpack the buffer to stucture*/
            FsVmBackupRequest stBackupRequest = (FsVmBackupRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmBackupRequest));

            string backupdir = CommonUtil2.BytesToString(stBackupRequest.upload_url, 256);
            
            FsVmDataProcessInfo stVDSTaskInfo = new FsVmDataProcessInfo();
            stVDSTaskInfo.error_code = 0;
            
            //get storage free space
            UInt64 retLen = 0;
            ret=GetFreeSpaceOfPathInBytes(backupdir,ref retLen);
            stVDSTaskInfo.retlen=retLen;
            if(!ret)
            {
                stVDSTaskInfo.error_code = 1;
            }
            byte[] byteAck = GetSendBytes(stVDSTaskInfo);

            HVBLog.WriteLine(String.Format("Processed OnGetRecoveryStorageFreeSpace. "));
            return byteAck;
        }

        /// <summary>
        /// Writes a header and one FsVmDataProcessInfo straight to the stream, with the same header
        /// sizes as the one-argument GetSendBytes. OnGetData uses it for status messages during its
        /// own exchange, and write errors propagate to the caller.
        /// </summary>
        private void ReturnResponse(NetworkStream networkStream, FsVmDataProcessInfo stVMTaskInfo)
        {
            int respSize = Marshal.SizeOf(typeof(FsVmDataProcessInfo));
            FsPacketHeader stHeader = new FsPacketHeader();
            stHeader.magic_num = 0xFEFCFEFC;
            stHeader.body_lenPacket = 64 + respSize;
            stHeader.body_lenModule = 8 + respSize;
            stHeader.msg_type = FsMsgType.FS_MT_ACK;
            stHeader.len = respSize;
            byte[] vmStatus = ByteConvertHelper.Object2Bytes(stVMTaskInfo);
            byte[] headerByte = ByteConvertHelper.Object2Bytes(stHeader);
            byte[] byteAckPack = headerByte.Concat(vmStatus).ToArray();

            networkStream.Write(byteAckPack, 0, byteAckPack.Length);
        }

        /// <summary>
        /// Serves one data transfer for a task, sending every reply itself and returning null. The
        /// operation chooses the file: a backup VHD to read, a recovery VHD to write, the VM config
        /// XML to read, or one of two recovery config files to write. A read sends a status holding
        /// the remaining byte count, then the raw file bytes. A write sends a status, then takes
        /// chunks from the peer, each framed by an FsVmDataProcessInfo, appending them and
        /// answering each one. A lookup failure sends a single error status.
        /// </summary>
        private unsafe byte[] OnGetData(byte[] bytesbackupDetail, NetworkStream networkStream)
        {
            /*unpack the buffer to stucture*/
            FsVmRWDataRequest stRWData = (FsVmRWDataRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmRWDataRequest));

            Guid TaskId = CommonUtil2.BytesToGUID(stRWData.task_uuid, 40);
            string filePath = CommonUtil2.BytesToString(stRWData.filepath, 256);
            UInt64 offset = stRWData.offset;
            UInt64 datalen = stRWData.datalen;
            FsDataOperation operation = (FsDataOperation)stRWData.operation;


            string task_id = CommonUtil2.BytesToString(stRWData.task_uuid, 40);
            HVBLog.WriteLine(String.Format("task guid[" + task_id + "],path[" + filePath + "]"));

            //找到备份任务对象
            BackManager bManager = null;
            foreach (KeyValuePair<Guid, BackManager> kvp in this.m_Tasks)
            {
                if (kvp.Key == TaskId)
                {
                    bManager = kvp.Value;
                    break;
                }
            }

            //找到恢复任务对象
            RecoverManager rManager = null;
            foreach (KeyValuePair<Guid, RecoverManager> kvp in this.m_RevTasks)
            {
                if (kvp.Key == TaskId)
                {
                    rManager = kvp.Value;
                    break;
                }
            }


            FsVmDataProcessInfo stVMTaskInfo = new FsVmDataProcessInfo();
            stVMTaskInfo.error_code = 0;
            // ret_res turns false only when the write loop fails. bok selects the read path and
            // bwrite the write path, and no case sets both.
            bool ret_res = true;
            string sourceFilePath = null;
            long filelen = 0;
            bool bok = false;
            bool bwrite = false;

            switch (operation)
            {
                case FsDataOperation.FS_READ_DATA:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_READ_DATA."));
                        
                        //获得备份文件路径
                        if (bManager == null)
                        {
                            HVBLog.WriteLine(String.Format("backup task is not exist."));
                            stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                        }
                        else
                        {
                            // The backup manager maps the requested path to a local file, which
                            // must exist at this moment.
                            sourceFilePath = bManager.GetVmFile(filePath);
                            if (sourceFilePath == null || !File.Exists(sourceFilePath))
                            {
                                HVBLog.WriteLine(String.Format("backup file{0} is not exist.", filePath));
                                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_NO_VHD_ERROR;
                            }
                            else
                                bok = true;
                        }


                    }
                    break;
                case FsDataOperation.FS_WRITE_DATA:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_WRITE_DATA."));

                        //获得恢复文件路径
                        long recover_filelen=0;
                        if (rManager == null)
                        {
                            HVBLog.WriteLine(String.Format("recovery task is not exist."));
                            stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                        }
                        else
                        {
                            // GetRecoverFile gives the local file name and the expected final
                            // size. The file goes into the Virtual Hard Disks folder under the
                            // recovery storage path, which is created if missing. Storage path
                            // D:\VMs\new and name disk.vhdx give D:\VMs\new\Virtual Hard
                            // Disks\disk.vhdx.
                            string org_path = rManager.GetRecoverFile(filePath,ref recover_filelen);
                            string vmconfig_path = rManager.getStoragePath();
                            if(vmconfig_path != null && org_path !=null)
                            {
                            string storagepath = vmconfig_path + "\\Virtual Hard Disks\\";
                            if (!Directory.Exists(storagepath))
                                Directory.CreateDirectory(storagepath);
                            sourceFilePath = storagepath + org_path;
                            filelen = recover_filelen;
                            bwrite = true;
                            }
                            else
                            {
                                Console.WriteLine("vmconfig path not find");
                                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_CREATE_DIR_ERROR;
                            }
                        }    
                    }
                    break;
            

                case FsDataOperation.FS_READ_XML:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_READ_XML."));
                        if (bManager == null)
                        {
                            HVBLog.WriteLine(String.Format("backup task is not exist."));
                            stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                        }
                        else
                        {
                            string vm_uuid = bManager.GetVmUUID();
                            if (vm_uuid == null)
                            {
                                Console.WriteLine("vm not find");
                                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_SCAN_VM_ERROR;
                            }
                            else
                            {
                                // The VM config is exported again on every request before it is
                                // sent. If InitService fails, the break leaves the switch with the
                                // error already set.
                                VirtualMachine hypervVm = new VirtualMachine(vm_uuid);
                                if (!hypervVm.InitService())
                                {
                                    HVBLog.WriteLine(String.Format("init virtualMachine entry{0} failed", vm_uuid));
                                    stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_SCAN_VM_ERROR;
                                    bok = false;
                                    break;
                                }

                                hypervVm.GetAndSaveVmConfig();
                                sourceFilePath = VirtualMachine.execu_path + vm_uuid + VirtualMachine.vm_config_name;
                                bok = true;
                            }
                        }
                        }break;
                case FsDataOperation.FS_WRITE_XML:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_WRITE_XML."));
                        if (rManager == null)
                        {
                            /*在目的端恢复备份时，首先发送的开始任务，开始任务初始化要检查相关状态是否就绪，比如VHD获取和虚拟机初始化，
                              这些工作还没有做好之前，开始任务恢复会失败，这种情况下用备用的办法将配置文件放在执行程序目录下即可*/

                            sourceFilePath = VirtualMachine.execu_path + TaskId + VirtualMachine.vm_config_name;
                            if (File.Exists(sourceFilePath)) /*如果存在就删除掉*/
                            {
                                File.Delete(sourceFilePath);
                            }

                            // The fallback file is named by the task GUID rather than a VM UUID,
                            // and any earlier copy is deleted so the append below starts from an
                            // empty file. For XML writes the expected size is the request's
                            // datalen.
                            filelen = (long)datalen;
                            bwrite = true;
                        }
                        else
                        {

                            string org_path = rManager.getStoragePath();
                            if(org_path == null)
                            {
                                Console.WriteLine("vmconfig path not find");
                                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_CREATE_DIR_ERROR;
                            }
                            else
                            {
                            // With a recovery task the config goes to vmconfig.xml in its storage
                            // path. An existing file is not truncated: the write path appends, and
                            // its current length counts toward the expected size.
                            sourceFilePath = org_path + "\\vmconfig.xml";
                            filelen = (long)datalen;
                            bwrite = true;
                            }
                        }

                    }
                    break;

        
        
                case FsDataOperation.FS_WRITE_XML2:
                    {
                        HVBLog.WriteLine(String.Format("Message Type FS_WRITE_XML2."));
                        //获得恢复文件路径
                        if (rManager == null)
                        {
                            HVBLog.WriteLine(String.Format("recovery task is not exist."));
                            stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                        }
                        else
                        {
                            string org_path = rManager.getStoragePath();
                            if(org_path == null)
                            {
                                Console.WriteLine("vmconfig path not find");
                                stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_CREATE_DIR_ERROR;
                            }
                            else
                            {
                            // vmconfig2.xml goes in the same storage path. Unlike FS_WRITE_XML,
                            // there is no fallback when the recovery task is missing.
                            sourceFilePath = org_path + "\\vmconfig2.xml";
                            filelen = (long)datalen;
                            bwrite = true;
                            }

                        }
                    }
                    break;
                default:
                    stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_WRONG_ARGUEMENT_ERROR; //错误的操作类型
                    System.Console.WriteLine("wrong operation type,"+operation);
                    break;
            }

            // A lookup failure is reported with one FsVmDataProcessInfo and nothing else is sent.
            // Returning null keeps HandleSession from writing anything more.
            if (stVMTaskInfo.error_code != 0)
            {
                this.ReturnResponse(networkStream, stVMTaskInfo);
                return null;
            }

            if (operation == FsDataOperation.FS_READ_DATA)
            {
                HVBLog.WriteLine(String.Format("begin to read data file[{0}]", sourceFilePath));
            }
            int BUFFER_SIZE_VHD = 2 * 1024 * 1024; //2M
            if (bok)
            {
                bool responded = false;
                try
                {
                    // Opened read-only with FileShare.ReadWrite, so a file that others have open
                    // for writing can still be read. retlen tells the peer how many raw bytes
                    // follow the status: a 10 MiB file read from offset 4 MiB gives 6 MiB, sent as
                    // three 2 MiB writes. The bytes carry no framing, so the peer has to count
                    // them.
                    FileStream filestream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    filestream.Seek((long)offset, SeekOrigin.Begin); //设置位置
                    long prev_run = filestream.Length - (long)offset;
                    stVMTaskInfo.retlen = (ulong)prev_run;

                    ReturnResponse(networkStream, stVMTaskInfo);
                    responded = true;
                    // Each chunk write may block for up to 60 seconds, and this timeout stays on
                    // the stream for the rest of the session. A failed write stops the stream with
                    // no further message, leaving the peer short of retlen bytes.
                    networkStream.WriteTimeout =  60 * 1000;
                    //populate the buffer
                    int readcount = 0;
                    byte[] byteBuffer = new byte[BUFFER_SIZE_VHD];

                    while ((readcount = filestream.Read(byteBuffer, 0, BUFFER_SIZE_VHD)) != 0)
                    {
                        try
                        {
                            networkStream.Write(byteBuffer,0,readcount);

                        }
                        catch (System.Exception e)
                        {
                            HVBLog.WriteLine(String.Format("write networkstream failed.ex:{0}", e.ToString()));
                            break;
                        }
                    }
                    filestream.Close();
                    filestream.Dispose();
                }
                catch (Exception ex)
                {
                    HVBLog.WriteLine(String.Format("read local file failed.ex:{0}", ex.Message));
                    // An error status is sent only if the failure came before the success status;
                    // once the stream of raw bytes has begun, no status can be inserted.
                    if (!responded)
                    {
                        stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_NO_VHD_ERROR;
                        ReturnResponse(networkStream, stVMTaskInfo);
                    }

                }
            }

            // The zero status tells the peer to begin sending. The file is opened in Append mode,
            // so bytes already there are kept and new data always goes to the end. The amount
            // still needed is filelen minus the existing length, so 100 MB expected with 40 MB on
            // disk waits for 60 MB.
            if(bwrite)
            {
                ReturnResponse(networkStream, stVMTaskInfo);


                FileStream local_filestream = new FileStream(sourceFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                long local_file_len = local_filestream.Length;

                bool first_ackpack = false;
                // When the requested offset is below the current file length, the first chunk
                // received is acknowledged but discarded. offset is not used to position the
                // write.
                if (offset < (ulong)local_file_len)
                {
                    //通知对端恢复文件已经恢复了一部分
                    first_ackpack = true;
                    HVBLog.WriteLine(String.Format("set local file{0} offset:{1}", sourceFilePath, offset));
                }

                //首先周期性发包，等待本地恢复文件大小达到指定大小
                long recv_len = 0;
                long left_need_recv_len = filelen - local_file_len;
                // Each chunk is preceded by one FsVmDataProcessInfo whose retlen is the chunk
                // size, with no packet header around it.
                int ACK_PACK_LEN = System.Runtime.InteropServices.Marshal.SizeOf(typeof(FsVmDataProcessInfo));
                FsVmDataProcessInfo vm_ret_info=new FsVmDataProcessInfo();
                vm_ret_info.error_code = 0;
                //恢复本地文件
                networkStream.ReadTimeout = 1000 * 10;
                networkStream.WriteTimeout = 1000 * 10;
                while (recv_len < left_need_recv_len)
                {
                    /*read response packet*/

                    //read packet head
                    byte[] byteDataHead = new byte[ACK_PACK_LEN];


                    int ack_head_len = HypervRead(networkStream, byteDataHead, ACK_PACK_LEN);
                    if (ack_head_len <= 0)
                    {
                        HVBLog.WriteLine(String.Format("read ack_info_len head failed"));
                        ret_res = false;
                        break;
                    }

                    //解析响应包
                    FsVmDataProcessInfo resp_proc_info = (FsVmDataProcessInfo)ByteConvertHelper.Bytes2Object(byteDataHead, typeof(FsVmDataProcessInfo));
                    //检查server要发送的实际包长
                    int local_data_len = (int)resp_proc_info.retlen;                
                    // On a zero chunk size the file is closed, and the whole recovery storage
                    // folder is deleted recursively, not just this file. With no recovery task
                    // nothing is deleted. ret_res stays true, so the cleanup after the loop does
                    // not run.
                    if(local_data_len == 0 ) //如果对端有任务取消 则删除已恢复的部分
                    {
                        local_filestream.Close();
                        local_filestream.Dispose();
                        if (rManager != null)
                        {
                            string vmconfigPath = rManager.getStoragePath();
                            System.IO.Directory.Delete(vmconfigPath,true);
                        }
                        HVBLog.WriteLine(String.Format("cancle task."));
                        break;
                    }


                    byte[] byteData = new byte[local_data_len];


                    // Blocks until the whole chunk has arrived or the 10-second read timeout makes
                    // HypervRead fail.
                    int ack_body_len = HypervRead(networkStream, byteData, local_data_len);
                    if (ack_body_len <= 0)
                    {
                        HVBLog.WriteLine(String.Format("read disk data failed"));
                        ret_res = false;
                        break;
                    }

                    // Each chunk is answered with the marshalled zero-error FsVmDataProcessInfo
                    // alone, before the data reaches the disk. A discarded first chunk is answered
                    // too.
                    byte[] ret_info_bytes = ByteConvertHelper.Object2Bytes(vm_ret_info);
                    try
                    {
                        networkStream.Write(ret_info_bytes, 0, ret_info_bytes.Length);
                    }
                    catch (System.Exception e)
                    {
                        HVBLog.WriteLine(String.Format("write networkstream ack response failed.ex:" + e.Message));
                        ret_res = false;
                        break;
                    }
                    if (first_ackpack)
                    {
                        //跳过第一个数据包
                        first_ackpack = false;
                    }
                    else
                    {
                        //写入本地恢复文件
                        try
                        {
                            local_filestream.Write(byteData, 0, local_data_len);
                        }
                        catch (System.Exception e)
                        {
                            HVBLog.WriteLine(String.Format("write local file failed.ex:" + e.Message));
                            ret_res = false;
                            break;
                        }
                        // Only chunks that were written count toward recv_len, so a discarded
                        // first chunk does not shorten the transfer.
                        recv_len += local_data_len;
                    }
                }

                local_filestream.Close();
                local_filestream.Dispose();
            }

            // After a failed write transfer with a recovery task, the entire recovery storage
            // folder is deleted. The else branch changes error_code, but no further status goes
            // out.
            if (rManager != null && ret_res == false)
            {
                long org_filelen = 0;
                string org_path = rManager.GetRecoverFile(filePath, ref org_filelen);
                string vmconfig_path = rManager.getStoragePath();
                if( vmconfig_path != null && org_path != null)
                {                
                    HVBLog.WriteLine(String.Format("the recover task write disk data failed,so delete the sources which is already recoverd"));
                    if (System.IO.Directory.Exists(vmconfig_path))
                    {
                        System.IO.Directory.Delete(vmconfig_path,true);
                    }
                }else
                {
                    Console.WriteLine("vmconfig path not find");
                    stVMTaskInfo.error_code = (int)FsAckErrCodeEx.FS_ACK_CREATE_DIR_ERROR;
                }
            }

            if (operation == FsDataOperation.FS_READ_DATA)
            {
                HVBLog.WriteLine(String.Format("read data file[{0}] is done", sourceFilePath));
            }
            // Always null, because every reply for this request has already been written to the
            // stream.
            return null;
        }

        /// <summary>
        /// For a backup task, writes the path that GetVmFiles reports into the 256-character
        /// file_path field and sets find to 1. A recovery task gets find 0 and error 0. An unknown
        /// GUID gets FS_ACK_OBJECT_NOT_FOUND_ERROR. The reply is a bare FsVmFileInfo with no ack
        /// packet.
        /// </summary>
        private unsafe byte[] OnGetFiles(byte[] bytesbackupDetail)
        {
            /*unpack the buffer to stucture*/
            FsVmRWDataRequest stRWData = (FsVmRWDataRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmRWDataRequest));  //得到数据包以获得backup任务的guid

            //获得路径信息
            Guid TaskId = CommonUtil2.BytesToGUID(stRWData.task_uuid, 40);

            BackManager bManager = null;
            foreach (KeyValuePair<Guid, BackManager> kvp in this.m_Tasks)
            {
                if (kvp.Key == TaskId)
                {
                    bManager = kvp.Value;
                    break;
                }
            }

            RecoverManager rManager = null;
            foreach (KeyValuePair<Guid, RecoverManager> kvp in this.m_RevTasks)
            {
                if (kvp.Key == TaskId)
                {
                    rManager = kvp.Value;
                    break;
                }
            }

            FsVmFileInfo vdsk = new FsVmFileInfo();
            vdsk.find = 0;
            vdsk.error_code = 0;

            string vhdPath = null;
            if (bManager != null)
            {
                //HypervBackup是否有此任务
                vhdPath = bManager.GetVmFiles();

                //找到需要备份vhd的路径
                if (vhdPath != null)
                {
                    CommonUtil2.strtobytes((char*)vdsk.file_path, 256, vhdPath);
                    vdsk.find = 1;
                    HVBLog.WriteLine(String.Format("FS_CTRL_GET_DATA,task:" + TaskId + vhdPath));
                }
            }
            else if (rManager != null)
            {
            }
            else
            {
                vdsk.error_code = (int)FsAckErrCodeEx.FS_ACK_OBJECT_NOT_FOUND_ERROR;
                HVBLog.WriteLine(String.Format("find task failed,task:" + TaskId));
            }

            byte[] byteAck = GetSendBytes(vdsk);

            HVBLog.WriteLine(String.Format("Processed OnGetFiles."));
            return byteAck;
        }

        /// <summary>
        /// Deletes each VM listed in the request through VMManager.DestroyVirtualSystem, after
        /// checking that it exists. Processing stops at the first missing VM or failed delete, and
        /// the ack reports that error. VMs handled before it are already gone. With vm_count 0 the
        /// ack is FS_ACK_OK.
        /// </summary>
        private unsafe byte[] OnDelVm(byte[] bytesbackupDetail)
        {
            FsAckCode errcode = FsAckCode.FS_ACK_OK;
            FsVmBackupRequest stBackupRequest = (FsVmBackupRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmBackupRequest));


            for (int i = 0; i < stBackupRequest.vm_count; i++)
            {
                FsVmInfo stVMInfo = new FsVmInfo();

                stVMInfo.link_length = 0;
                stVMInfo.lun_number = -1;
                stVMInfo.compress_mode = 0;
                int length = Marshal.SizeOf(stVMInfo);
                byte[] byteVMInfo = new byte[length];
                for (int j = 0; j < length; j++)
                    byteVMInfo[j] = stBackupRequest.vm_infos[i * length + j];
                stVMInfo = (FsVmInfo)ByteConvertHelper.Bytes2Object(byteVMInfo, stVMInfo.GetType());
                Guid VMId = CommonUtil2.BytesToGUID(stVMInfo.vm_uuid, 40);
                if (!VirtualMachine.IsVMExist(VMId.ToString().ToUpper()))
                {
                    errcode = FsAckCode.FS_ACK_VM_NOT_FOUND;
                    break;
                }

                //根据guid删除vm
                if (!VMManager.GetInstance().DestroyVirtualSystem(VMId.ToString().ToUpper()))
                {
                    errcode = FsAckCode.FS_ACK_DELETE_VM_FAILED;
                    break;
                }

            }


            FsAckPacket stAckPact;
            stAckPact.ack_code = errcode;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_DELETE_VM;

            byte[] byteAck = GetSendBytes(null, stAckPact);

            return byteAck;
        }

        /// <summary>
        /// Finds the new UUID a recovered VM was given, by reading VMMap.xml from
        /// VirtualMachine.execu_path for the first VM in the request only. Each child of the VMMap
        /// root must be an element with OrgID and NewID attributes. IDs are compared as parsed
        /// Guids, so letter case and brace style do not matter. If the file is missing or nothing
        /// matches, the reply carries an empty UUID with ack FS_ACK_OK.
        /// </summary>
        private unsafe byte[] OnGetVmuuid(byte[] bytesbackupDetail)
        {
            /*获取被恢复成新虚机的UUID*/
            string vmuuid = "";
            {
                /*unpack the buffer to stucture*/
                FsVmBackupRequest stRecoverS = (FsVmBackupRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmBackupRequest));  //得到数据包以获得backup任务的guid

                for (int i = 0; i < stRecoverS.vm_count; i++)
                {
                    FsVmInfo stVMInfo = new FsVmInfo();
                    stVMInfo.link_length = 0;
                    stVMInfo.lun_number = -1;
                    stVMInfo.compress_mode = 0;
                    int length = Marshal.SizeOf(stVMInfo);
                    byte[] byteVMInfo = new byte[length];
                    for (int j = 0; j < length; j++)
                        byteVMInfo[j] = stRecoverS.vm_infos[i * length + j];
                    stVMInfo = (FsVmInfo)ByteConvertHelper.Bytes2Object(byteVMInfo, stVMInfo.GetType());
                    Guid VMId = CommonUtil2.BytesToGUID(stVMInfo.vm_uuid, 40);
                    /*set the vmid*/
                    string orgvmuuid = VMId.ToString().ToUpper();

                    /*read the VMMAp.xml to get the rename vm uuid*/
                    string xmlpath = VirtualMachine.execu_path + "VMMap.xml";
                    if (File.Exists(xmlpath))
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.XmlResolver = null;
                        xmldoc.Load(xmlpath);
                        XmlNodeList VMs = xmldoc.SelectSingleNode("VMMap").ChildNodes;
                        foreach (XmlElement vm in VMs)
                        {
                            // Guid.Parse throws on a malformed OrgID or NewID, which ends the
                            // session.
                            if (System.Guid.Parse(vm.GetAttribute("OrgID")) == System.Guid.Parse(orgvmuuid))
                            {
                                vmuuid = System.Guid.Parse(vm.GetAttribute("NewID")).ToString().ToUpper();
                                break;
                            }
                        }
                    }

                    break;
                }

                /*packe the buffer*/
                FsVmTaskInfo stTaskInfo = new FsVmTaskInfo();
                // The header sizes follow the two-argument GetSendBytes formula: 72 plus the
                // response size, 16 plus it and 8 plus it.
                int responselen = Marshal.SizeOf(typeof(FsVmRecoverReponse));
                //包头
                byte[] headByte = ByteConvertHelper.Object2Bytes(new FsPacketHeader()
                                    {
                                        magic_num = 0xFEFCFEFC,
                                        body_lenPacket = 64 + responselen + 8,
                                        body_lenModule = responselen + 16,
                                        msg_type = FsMsgType.FS_MT_ACK,
                                        len = responselen + 8
                                    }
                              );

                //CMD_VMM_CREATE_DEL_TASK_RESPONSE	ack
                byte[] Ackbyte = ByteConvertHelper.Object2Bytes(new FsAckPacket()
                                    {
                                        ack_code = FsAckCode.FS_ACK_OK,
                                        ctrl_code = (int)FsCtrlCode.FS_CTRL_GET_UUID
                                    }
                                );



                //CMD_VMM_CREATE_DEL_TASK_RESPONSE response

                FsVmRecoverReponse stStartrecover = new FsVmRecoverReponse();
                stStartrecover.task_info = stTaskInfo;
                CommonUtil2.strtobytes((char*)stStartrecover.vm_uuid, 40, vmuuid);


                byte[] bodyByte = ByteConvertHelper.Object2Bytes(stStartrecover);
                byte[] byteAck = headByte.Concat(Ackbyte).Concat(bodyByte).ToArray();

                return byteAck;
            }
        }

        /// <summary>
        /// Deletes snapshots of the first VM in the request, using upload_url as the snapshot
        /// label. Mode OP_TYPE_DEL_SNAPSHOT_BY_LABEL calls DelSnapshot with the label, and any
        /// other mode calls RemoveSnapshotByName with it. The ack is FS_ACK_ERR when no VM is
        /// given, the label is empty or InitService fails. Otherwise it is FS_ACK_OK, since nothing
        /// the snapshot calls produce is checked.
        /// </summary>
        private unsafe byte[] OnDelSnapshot(byte[] bytesbackupDetail)
        {
            bool ret_result = true;
            FsVmBackupRequest stBackupRequest = (FsVmBackupRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmBackupRequest));


            int mode = stBackupRequest.mode;

            string usersnaplabel = CommonUtil2.BytesToString(stBackupRequest.upload_url, 256);
            string VMUUIDStr = null;
            for (int i = 0; i < stBackupRequest.vm_count; i++)
            {
                FsVmInfo stVMInfo = new FsVmInfo();
                stVMInfo.link_length = 0;

                stVMInfo.lun_number = -1;
                stVMInfo.compress_mode = 0;
                int length = Marshal.SizeOf(stVMInfo);
                byte[] byteVMInfo = new byte[length];
                for (int j = 0; j < length; j++)
                    byteVMInfo[j] = stBackupRequest.vm_infos[i * length + j];
                stVMInfo = (FsVmInfo)ByteConvertHelper.Bytes2Object(byteVMInfo, stVMInfo.GetType());
                Guid VMId = CommonUtil2.BytesToGUID(stVMInfo.vm_uuid, 40);

                VMUUIDStr = VMId.ToString().ToUpper();
                break;
            }

            if (VMUUIDStr == null || "" == VMUUIDStr ||  "" == usersnaplabel)
            {
                ret_result = false;
            }
            else
            {
                VirtualMachine hypervVm = new VirtualMachine(VMUUIDStr);
                if (!hypervVm.InitService())
                {
                    HVBLog.WriteLine(String.Format("init virtualMachine entry{0} failed", VMUUIDStr));
                    ret_result = false;
                }
                else if (mode == (int)FsOperationType.OP_TYPE_DEL_SNAPSHOT_BY_LABEL)
                {
                    hypervVm.DelSnapshot(usersnaplabel);
                    HVBLog.WriteLine(String.Format("OnDelBackupPoint delete snapshot:{0} vm:{1}", usersnaplabel, VMUUIDStr));
                }
                else
                {
                    hypervVm.RemoveSnapshotByName(usersnaplabel);
                    HVBLog.WriteLine(String.Format("OnDelBackupPoint delete all other snapshot, vm:{0} snap:{1}", VMUUIDStr, usersnaplabel));
                }
            }

            FsAckPacket stAckPact ;

            if (ret_result)
                stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            else
                stAckPact.ack_code = FsAckCode.FS_ACK_ERR;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_DEL_SNAPSHOT;

            byte[] byteAck = GetSendBytes(null, stAckPact);

            return byteAck;
        }

        /// <summary>
        /// Deletes the backup point folder named by storage_path under mount_lanfree, with
        /// everything in it. storage_path is read from up to 1024 bytes with forward slashes
        /// converted. The ack is FS_ACK_OK in every case; a missing or out-of-base folder and a
        /// failed delete are only logged.
        /// </summary>
        private unsafe byte[] OnDelBackupPoint(byte[] bytesbackupDetail)
        {
            FsVmDelPointRequest task = (FsVmDelPointRequest)ByteConvertHelper.Bytes2Object(bytesbackupDetail, typeof(FsVmDelPointRequest));
            string storage_path = CommonUtil2.BytesToString(task.storage_path,1024);
            storage_path = storage_path.Replace('/','\\');
            string backuppointpath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\"+storage_path;

            if (IsInMountBase(backuppointpath) && System.IO.Directory.Exists(backuppointpath))
            {
                try
                {
                    System.IO.DirectoryInfo di = new DirectoryInfo(backuppointpath);
                    di.Delete(true);
                    HVBLog.WriteLine(String.Format("OnDelBackupPoint,path:"+backuppointpath));
                }
                catch (Exception e)
                {
                    HVBLog.WriteLine(String.Format("OnDelBackupPoint failed,error:{0},path:{1}",e.ToString(),backuppointpath));
                }
            }
            else
            {
                HVBLog.WriteLine(String.Format("select storage path [" + backuppointpath + "] is not exist"));
            }


            FsAckPacket stAckPact = new FsAckPacket();
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_DEL_BACKUPPOINT;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;

            byte[] byteAck = GetSendBytes(null, stAckPact);

            return byteAck;
        }

        /// <summary>
        /// Builds a recovery task: one RecoverManager for the task GUID and one AddRecover call per
        /// VM in vm_info, each VM recovered under a freshly generated upper-case UUID. The reply
        /// carries status FS_TS_WAITTING, the manager's total size and the UUID made for the last
        /// VM. With vm_count 0 it carries a UUID that no VM uses.
        /// </summary>
        private unsafe byte[] OnAddRecovery(byte[] bytesPacketDetail)
        {


            FsVmInfo stVMInfo = new FsVmInfo();
            FsVmTaskInfo stTaskInfo = new FsVmTaskInfo();

            /*unpack the buffer to stucture*/
            FsVmRecoverRequest stRecoverS = (FsVmRecoverRequest)ByteConvertHelper.Bytes2Object(bytesPacketDetail, typeof(FsVmRecoverRequest));  //得到数据包以获得backup任务的guid


            /*获得任务guid，并创建对应任务的backmanager类对象*/
            Guid guidTask = CommonUtil2.BytesToGUID(stRecoverS.task_uuid, 40);
            /*create and intialize a backup server*/
            RecoverManager rManager = RecoverManager.CreateInstance(guidTask);
            // Registered before the loop, so other sessions can already see the task while its VMs
            // are being added. A GUID already in the table makes Add throw and ends the session.
            m_RevTasks.Add(guidTask, rManager);

            string VMUUIDStr = null;
            Guid NEW_VMUUID = Guid.NewGuid();
            string lanfree_target = CommonUtil2.BytesToString(stRecoverS.lanfree_target_wwn, 128);
            int lanfree_lun_number = stRecoverS.lanfree_lun_number;

            for (int i = 0; i < stRecoverS.vm_count; i++)
            {
                stVMInfo.link_length = 0;
                stVMInfo.lun_number = -1;
                stVMInfo.compress_mode = 0;
                int length = Marshal.SizeOf(stVMInfo);
                byte[] byteVMInfo = new byte[length];
                for (int j = 0; j < length; j++)
                    byteVMInfo[j] = stRecoverS.vm_info[i * length + j];
                stVMInfo = (FsVmInfo)ByteConvertHelper.Bytes2Object(byteVMInfo, stVMInfo.GetType());

                string download_url;

                string org_full_path = "";
                // Outside mount mode the source is download_url plus the VM's backup_storage_path.
                // A non-empty full_backup_storage_path adds a second source, download_url plus
                // that path. With download_url "\\srv\bk\" and paths "inc3" and "full1", the
                // sources are "\\srv\bk\inc3" and "\\srv\bk\full1".
                if (stRecoverS.mode != (int)FsRecoverMode.HYPERV_RM_MNT)
                {
                    download_url = CommonUtil2.BytesToString(stRecoverS.download_url, 256) + CommonUtil2.BytesToString(stVMInfo.backup_storage_path, 256);
                    //增量恢复
                    string next_download_url = CommonUtil2.BytesToString(stVMInfo.full_backup_storage_path, 256);
                    if(next_download_url!="")
                        org_full_path = CommonUtil2.BytesToString(stRecoverS.download_url, 256) + next_download_url ;
                }
                else
                {
                    download_url = CommonUtil2.BytesToString(stRecoverS.download_url, 256);
                }

                NEW_VMUUID = Guid.NewGuid();
                VMUUIDStr = NEW_VMUUID.ToString().ToUpper();
                string sVMName = CommonUtil2.BytesToString(stVMInfo.vm_name, 128);
                string restore_dir,temp_dir;

                // In mount mode download_url itself is the restore folder and HVBConfig's restore
                // directory is passed as the temporary folder. Otherwise recover_path is the
                // restore folder and no temporary folder is given.
                if (stRecoverS.mode != (int)FsRecoverMode.HYPERV_RM_MNT)
                {
                    temp_dir = "";
                    restore_dir = CommonUtil2.BytesToString(stVMInfo.recover_path, 256);
                }
                else
                {
                    restore_dir = download_url;
                    temp_dir = HVBConfig.GetInstance().GetRestoreDir();
                }

                /*根据下发的信息，初始化并配置每一个恢复的子任务信息*/

                rManager.AddRecover(VMUUIDStr, sVMName, download_url, restore_dir, lanfree_target, lanfree_lun_number,
                     stVMInfo.compress_mode, stRecoverS.cover, stRecoverS.mode, temp_dir,org_full_path);
            }

            stTaskInfo.error_code = 0;
            CommonUtil2.memcpy_s(stTaskInfo.task_uuid, 40, stRecoverS.task_uuid, 40);
            stTaskInfo.task_status = (int)FsTaskStatus.FS_TS_WAITTING;
            stTaskInfo.error_code = 0;

            stTaskInfo.task_progress.total_size = (ulong)rManager.GetTotalSize();
            stTaskInfo.task_progress.completed_size = 0;

            CommonUtil2.memset(stTaskInfo.task_progress.current_disk, 0, 40);
            stTaskInfo.task_progress.disk_total_size = (ulong)rManager.GetTotalSize();
            stTaskInfo.task_progress.disk_completed_size = 0;


            FsAckPacket stAckPact;
            stAckPact.ack_code = FsAckCode.FS_ACK_OK;
            stAckPact.ctrl_code = (int)FsCtrlCode.FS_CTRL_RECOVERY;

            FsVmRecoverReponse stVMrecover = new FsVmRecoverReponse();
            stVMrecover.task_info = stTaskInfo;
            CommonUtil2.strtobytes((char*)stVMrecover.vm_uuid, 40, NEW_VMUUID.ToString().ToUpper());


            byte[] byteAck = GetSendBytes(stVMrecover, stAckPact);

            HVBLog.WriteLine(String.Format("Processed FS_CTRL_RECOVERY."));
            return byteAck;
        }
		
		/// <summary>
		/// Builds an ack-only reply carrying the given control and ack codes. It is used for the
		/// authentication gate, unknown control codes and backup request errors.
		/// </summary>
		private byte[] OnReturnErrorMsgACK(FsCtrlCode ctrl_code, FsAckCode ack_code)
        {
            FsAckPacket stAckPact;
            stAckPact.ctrl_code = (int)ctrl_code;
            stAckPact.ack_code = ack_code;

            byte[] byteAck = GetSendBytes(null, stAckPact);

            return byteAck;
        }
    }
}
