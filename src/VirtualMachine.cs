/*
 * Backs up one Hyper-V virtual machine through WMI: InitService binds the shared management scope,
 * the management service, the machine object and its settings, and InitBackup then checks the base
 * snapshot when a link length is set, takes and renames a snapshot, collects memory, CPU,
 * disk-chain and NIC data into the shared VMInfo and saves it. For backup type 1 the disk files
 * are then streamed, raw or LZO-compressed in 2 MB blocks, into a folder under the common
 * application data path, and that folder is deleted on any failure. Other members find, match and
 * remove snapshots by the text inside the last brackets of their names, locate LUNs through a
 * LunConfig.xml file beside the executable, and report progress, total size and the last error
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO;
using System.Xml;
using CommonUtil;
using HyperVBackup.CommonUtil;
using System.Threading;
using ClrCompress;

namespace HyperVBackup
{
    /// <summary>
    /// Holds one machine's WMI handles, backup settings and collected configuration; InitService
    /// must succeed before any method that reads m_vm, m_settings or m_virtualSystemService,
    /// because those fields stay null until then.
    /// </summary>
    class VirtualMachine
    {
        /// <summary>
        /// Bracketed timestamp text of the newest snapshot, stored by GetLastVirtualSystemSnapshot;
        /// it is the default key for GetVirtualSystemBackupSnapshot and is passed to DelSnapshot
        /// when a LAN-free copy fails.
        /// </summary>
        public string m_snapcreatetime;
        /// <summary>
        /// Cached sum of the disk file lengths; 0 means not yet computed, so a machine whose files
        /// total zero bytes is measured again on every call.
        /// </summary>
        private long m_llTotalSize = 0;
        /// <summary>
        /// Bytes read so far by DoWriteLanFreeDisk, counted before compression and summed across
        /// all disks of the run.
        /// </summary>
        private long m_llCompletedSize = 0;


        /// <summary>
        /// Cursor of GetVmFiles into m_config.disksInfo; it only moves forward, and nothing in this
        /// class resets it after the constructor.
        /// </summary>
        public int file_index = 0;
        /// <summary>
        /// Starts at 17 and is overwritten on the error paths of DoLanFreeBackup and InitBackup,
        /// and set to 0 after a LAN-free copy succeeds; GetErrorCode returns it.
        /// </summary>
        public int error_code = 17;

        /// <summary>
        /// Application base directory, used as the prefix of the LunConfig.xml path; it is joined
        /// without adding a separator, so it must already end with one.
        /// </summary>
        public static string execu_path = System.Threading.Thread.GetDomain().BaseDirectory;
        public static string vm_config_name = "_vmconfig.xml";

        /// <summary>
        /// Set by Cancel; DoWriteLanFreeDisk checks it only after each 2 MB block is written, so a
        /// copy stops at the next block boundary and counts as a failure.
        /// </summary>
        public bool m_bCanceled = false;

        /// <summary>
        /// Only stores the machine id and clears the handles; nothing is contacted until
        /// InitService, and the status stays FS_TS_ERROR until InitBackup moves it on.
        /// </summary>
        public VirtualMachine(string uuid)
        {
            m_snapcreatetime = "";
            m_vmid = uuid;
            m_scope = null;
            m_vm = null;
            m_virtualSystemService = null;
            m_settings = null;
            m_config = new VMInfo();
            m_FileCopy = new FileCopy();

            m_link_file = "";
            m_link_length = 0;

            file_index = 0;

            m_compress_mode = 0;

            m_status = FsTaskStatus.FS_TS_ERROR;
        }

        /// <summary>
        /// Releases the WMI objects obtained by InitService; each is checked for null because
        /// InitService may not have run or may have stopped before obtaining it.
        /// </summary>
        ~VirtualMachine()
        {
            if (m_vm != null)
            {
                m_vm.Dispose();
            }
            if (m_virtualSystemService != null)
            {
                m_virtualSystemService.Dispose();
            }
            if (m_settings != null)
            {
                m_settings.Dispose();
            }
        }

        /// <summary>
        /// Returns the paths of m_config.disksInfo in order, which is empty until
        /// GetAndSaveVmConfig or ConductConfig has filled m_config.
        /// </summary>
        public List<string> GetBackupFiles()
        {
            List<string> backupFiles = new List<string>();
            foreach(DiskInfo disk in m_config.disksInfo)
            {
                backupFiles.Add(disk.path);
            }
            return backupFiles;
        }

        /// <summary>
        /// Hands out one disk name per call: the file name at file_index with spaces turned into
        /// underscores, then advances the cursor, or null once all are returned; e.g. disks a.vhd
        /// and 'b c.vhd' give a.vhd, b_c.vhd, then null.
        /// </summary>
        public String GetVmFiles()
        {
            String ret = null;
            if (file_index < m_config.disksInfo.Count)
            {
                DiskInfo disk = m_config.disksInfo[file_index];
                file_index++;
                ret = Path.GetFileName(disk.path).Replace(' ', '_');
            }

            return ret;
        }

        public String GetVmUUID()
        {
            return m_vmid;
        }

        /// <summary>
        /// Maps a name produced by GetVmFiles back to its full path, comparing with the
        /// culture-sensitive CompareTo; the first disk with that underscored name wins, so two
        /// disks with the same file name in different folders resolve to the first, and no match
        /// gives null.
        /// </summary>
        public String GetVmFile(String file)
        {
            foreach (DiskInfo disk in m_config.disksInfo)
            {
                String full_file = Path.GetFileName(disk.path).Replace(' ', '_');
                if (full_file.CompareTo(file) == 0)
                {
                    return disk.path;
                }
            }
            return null;
        }

        /// <summary>
        /// Sums the lengths of the disk files that exist, missing ones counting as zero, and caches
        /// the total; later growth of the files is not seen once a nonzero total is cached.
        /// </summary>
        public long GetBackupFilesSize()
        {
            if (m_llTotalSize == 0)
            {
                long size = 0;
                foreach(DiskInfo disk in m_config.disksInfo)
                {
                    FileInfo f = new System.IO.FileInfo(disk.path);
                    if(f.Exists)
                        size += f.Length;
                }
                m_llTotalSize = size;
            }
            return m_llTotalSize;
        }

        public long GetCompletedSize()
        {
            return m_llCompletedSize;
        }

        public int GetErrorCode()
        {
            return error_code;
        }

        /// <summary>
        /// Only stores values: type 1 selects the LAN-free copy in InitBackup, a positive
        /// link_length makes the backup differential against the snapshot keyed by link_file, and
        /// compress_mode is compared with COMPRESS_WITH_LZOP.
        /// </summary>
        public void SetBackupInfo(string backupDir, int type, string link_file, int link_length, string target_wwn,int lun_number, int compress_mode)
        {
            m_backupDir = backupDir;
            m_backupType = type;
            m_link_length = link_length;
            m_link_file = link_file;
            m_lun_number = lun_number;
            m_target_wwn = target_wwn;
            m_compress_mode = compress_mode;
        }

        public bool StartBackup()
        {
            return BackupFile();
        }

        /// <summary>
        /// Reports true in every case; a missing snapshot or a failed removal is only logged by
        /// DeleteVmSnapshot.
        /// </summary>
        public bool DelSnapshot(string snapshot)
        {
            RemoveVirtualSystemSnapshot(snapshot);
            return true;
        }

        #region Backup Procedure
        /// <summary>
        /// Queues one CopyParam per disk, targeting m_backupDir joined with '/' and the underscored
        /// file name, and returns the result of FileCopy.DoUpload. FileInfo.Length throws for a
        /// missing disk file, so a vanished disk ends the call before anything is uploaded.
        /// </summary>
        public bool BackupFile()
        {
            string dir = m_backupDir;
            List<String> disks = GetBackupFiles();

            foreach(String disk in disks)
            {
                CopyParam copyParam = new CopyParam();
                copyParam.SrcFile = disk;
                copyParam.DstFile = dir + "/" + Path.GetFileName(disk).Replace(' ', '_');

                FileInfo fileInfo = new FileInfo(disk);
                copyParam.Size = fileInfo.Length;

                m_FileCopy.AddToCopy(copyParam);
            }

            return m_FileCopy.DoUpload();
        }

        public void Cancel()
        {
            m_bCanceled = true;
        }

        /// <summary>
        /// Binds the shared scope, the management service and the machine with m_vmid; when the
        /// machine is not found it returns false, leaving m_settings and m_name unset.
        /// </summary>
        public bool InitService()
        {
            m_scope = SystemService.GetInstance().GetManagementScope();
            m_virtualSystemService = Utility.GetServiceObject(m_scope, "Msvm_VirtualSystemManagementService");
            m_vm = Utility.GetTargetComputer(m_vmid, m_scope);

            if (m_vm == null)
            {
                return false;
            }

            m_settings = GetSettingObject();
            // ElementName is the display name later stored in the saved configuration.
            m_name = (string)m_vm["ElementName"];

            return true;
        }
        #endregion

        #region Lan-Free backup
        /// <summary>
        /// Looks the machine up once in the shared scope and disposes the result, so it answers
        /// only whether the id exists right now.
        /// </summary>
        public static bool IsVMExist(string vmid)
        {
            ManagementScope scope = SystemService.GetInstance().GetManagementScope();
            ManagementObject vm = Utility.GetTargetComputer(vmid, scope);

            if (vm == null)
            {
                return false;
            }

            vm.Dispose();
            return true;
        }

        /// <summary>
        /// Instance form of the same existence check for m_vmid; it neither reads nor replaces
        /// m_vm.
        /// </summary>
        public bool IsVMExist()
        {
            ManagementScope scope = SystemService.GetInstance().GetManagementScope();
            ManagementObject vm = Utility.GetTargetComputer(m_vmid, scope);

            if (vm == null)
            {
                return false;
            }

            vm.Dispose();
            return true;
        }

        /// <summary>
        /// Returns false while any merge job with the English job name reports the English running
        /// status, true otherwise, including when no such job exists. The match is on display text,
        /// so it depends on the language of the host.
        /// </summary>
        private static bool CheckSnapshotMergeFinishUS()
        {
            ObjectQuery jobQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_ConcreteJob WHERE ElementName='Merge in Progress'"));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(SystemService.GetInstance().GetManagementScope(), jobQuery);
            System.Management.ManagementObjectCollection collection = searcher.Get();
            foreach (var job in collection)
            {
                var status = (string)job["JobStatus"];

                // A job whose JobStatus is null makes Equals throw, which propagates to the
                // polling caller.
                if (status.Equals("Job is running"))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same check as the English version, using the localized job name and status text for the
        /// zh-CN culture.
        /// </summary>
        private static bool CheckSnapshotMergeFinishCN()
        {
            ObjectQuery jobQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_ConcreteJob WHERE ElementName='正在进行合并'"));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(SystemService.GetInstance().GetManagementScope(), jobQuery);
            System.Management.ManagementObjectCollection collection = searcher.Get();
            foreach (var job in collection)
            {
                var status = (string)job["JobStatus"];

                if (status.Equals("作业正在运行"))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Chooses the check by the current thread's culture name: zh-CN uses the localized text,
        /// zh-TW skips the check and reports finished, and any other culture uses the English text.
        /// CheckSnapShotExist polls it until it returns true.
        /// </summary>
        public static bool CheckSnapshotMergeFinish()
        {
            string culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            if ("zh-CN" == culture)
            {
                return CheckSnapshotMergeFinishCN();
            }
            else if ("zh-TW" == culture)
            {
                return true;
            }
            else
            {
                return CheckSnapshotMergeFinishUS();
            }

        }

        /// <summary>
        /// Builds a fresh VMInfo instead of filling m_config, so GetBackupFiles is unaffected, and
        /// writes it as vmconfig.xml in m_backupDir; it reports true in every case and the total
        /// size from GetDriverDisksInfo is dropped.
        /// </summary>
        public bool SaveLanfreeVmConfig()
        {
            VMInfo config = new VMInfo();
            config.name = m_name;
            config.uuid = m_vmid;
            config.memSize = GetMemSize();
            config.cpuNum = GetCpuNumber();
            ulong size;
            config.disksInfo = GetDriverDisksInfo(out size);

            config.nicInfo = GetNicInfo();


            VMConfiger.SaveVmConfig(config, m_backupDir, "vmconfig.xml");

            return true;
        }

        /// <summary>
        /// Copies each disk file into m_backupDir, raw or LZO-compressed, appending to any file of
        /// the same name already there. A failed open, a compress error, an exception or a cancel
        /// stops the copy, and then all of m_backupDir is deleted recursively, including the
        /// configuration saved first.
        /// </summary>
        public bool DoWriteLanFreeDisk()
        {
            bool ret = true;
            if (!Directory.Exists(m_backupDir))
            {
                Directory.CreateDirectory(m_backupDir);
            }

            // The configuration is written before any disk data; its result is ignored.
            SaveLanfreeVmConfig();

            List<String> disks = GetBackupFiles();
            foreach (String enum_disk in disks)
            {
                // The file name is appended straight to m_backupDir, so the directory text must
                // end with a separator for the copy to land inside it.
                String enum_write_disk = m_backupDir + Path.GetFileName(enum_disk);


                // FileShare.ReadWrite lets the file open while another handle may be writing it;
                // this stream is closed by hand in the open-failure branch or after the copy loop.
                FileStream ReadStream = new FileStream(enum_disk, FileMode.Open, FileAccess.Read, System.IO.FileShare.ReadWrite);
                FileStream WriteStream;
                try
                {
                    // Append mode makes a rerun into the same folder add to an existing file
                    // rather than replace it.
                    WriteStream = new FileStream(enum_write_disk, FileMode.Append, FileAccess.Write, System.IO.FileShare.ReadWrite);
                }
                catch (Exception ex)
                {
                    HVBLog.WriteLine(string.Format("open lan free disk failed.ex:{0}", ex.Message));
                    ReadStream.Close();
                    ret = false;
                    break;
                }

                // Reads and compressed output both use 2 MB buffers; e.g. a 5 MB disk is read as 2
                // MB, 2 MB and a short 1 MB block.
                int read_buffer_size = 1024 * 1024 * 2;
                byte[] read_buffer = new byte[read_buffer_size];

                int write_buffer_size = 1024 * 1024 * 2;
                byte[] write_buffer = new byte[write_buffer_size];
                int read_buffer_read_length = 0;
                // A new compressor per disk, initialized only in LZO mode and ended after the
                // loop, so each output file holds its own compressed stream.
                ClrDsCompress compress = new ClrDsCompress();

                if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP)
                {
                    compress.ClrDsCompressInit((int)FsCompressMode.COMPRESS_WITH_LZOP);//lzo
                }

                while (true)
                {
                    try
                    {
                        read_buffer_read_length = ReadStream.Read(read_buffer, 0, read_buffer_size);
                        if (read_buffer_read_length == 0)
                        {
                            HVBLog.WriteLine(string.Format("read file{0} to write file{1} is done", enum_disk, enum_write_disk));
                            // A size that is a multiple of 2 MB, or 0, gives no short read, so
                            // the stream is ended here.
                            if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP)
                            {
                                // The flush passes a source length of 0 and repeats while more
                                // output is pending, writing each piece; any final code other than
                                // the error code counts as success.
                                int flush_code = (int)FsCompressCode.FS_COMPRESS_MORE_DATA;
                                while (flush_code == (int)FsCompressCode.FS_COMPRESS_MORE_DATA)
                                {
                                    ulong flush_length = compress.ClrDsCompressData(read_buffer, 0, write_buffer, (ulong)write_buffer_size, ref flush_code, (int)FsCompressAction.LZOP_FLUSH);
                                    WriteStream.Write(write_buffer, 0, (int)flush_length);
                                }
                                ret = flush_code != (int)FsCompressCode.FS_COMPRESS_ERROR;
                            }
                            break;
                        }

                        // The full-buffer length is the default; only a short read in LZO mode
                        // replaces it with the real byte count.
                        ulong clr_src_len = (ulong)read_buffer_size;

                        if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP)
                        {
                            FsCompressAction actin = FsCompressAction.LZOP_RUN;
                            // A short read is taken as the last block of the file, so the
                            // compressor is told to flush.
                            if (read_buffer_read_length != read_buffer_size)
                            {
                                actin = FsCompressAction.LZOP_FLUSH;
                                clr_src_len = (ulong)read_buffer_read_length;
                            }

                            // Preset to the error value; the compressor overwrites it on each call
                            // with its real result.
                            int err_code = (int)FsCompressCode.FS_COMPRESS_ERROR;
                            ulong after_compress_length = compress.ClrDsCompressData(read_buffer, clr_src_len, write_buffer, (ulong)write_buffer_size, ref err_code, (int)actin);

                            WriteStream.Write(write_buffer, 0, (int)after_compress_length);

                            // Output may not fit in one 2 MB buffer, so the compressor is called
                            // again with the same input and action, and each chunk is written,
                            // until it stops reporting more data.
                            while (err_code == (int)FsCompressCode.FS_COMPRESS_MORE_DATA)
                            {
                                after_compress_length = compress.ClrDsCompressData(read_buffer, clr_src_len, write_buffer, (ulong)write_buffer_size, ref err_code, (int)actin);
                                HVBLog.WriteLine(string.Format("before compress{0},after compressed{1}", clr_src_len, after_compress_length));
                                WriteStream.Write(write_buffer, 0, (int)after_compress_length);
                            }

                            // A compress error ends this disk before the progress update and
                            // cancel check for the failed block.
                            if (err_code == (int)FsCompressCode.FS_COMPRESS_ERROR)
                            {
                                HVBLog.WriteLine(string.Format("compress action is return failed"));
                                ret = false;
                                break;
                            }
                        }
                        else
                        {
                            WriteStream.Write(read_buffer, 0, read_buffer_read_length);
                        }

                        // Progress counts source bytes, so with compression it differs from the
                        // bytes written; after the 5 MB example it is 5 MB whatever the output
                        // size.
                        m_llCompletedSize += read_buffer_read_length;
                        if (m_bCanceled)
                        {
                            HVBLog.WriteLine(string.Format("user cancle backup task!"));
                            ret = false;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any read, write or compressor exception ends this disk as a failure; the
                        // streams are still closed below.
                        HVBLog.WriteLine(string.Format("write lan free disk failed.ex:{0}", ex.Message));
                        ret = false;
                        break;
                    }

                }


                // Teardown runs after success and after failure alike: the compressor is ended,
                // the read stream closed, and the write stream flushed and closed before the
                // directory delete below.
                if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP)
                {
                    compress.ClrDsCompressEnd();
                }

                ReadStream.Close();
                ReadStream.Dispose();

                WriteStream.Flush();
                WriteStream.Close();
                WriteStream.Dispose();

                HVBLog.WriteLine(string.Format("copy disk data is done,complete size[{0}],disk name[{1}]", m_llCompletedSize, enum_disk));

                // A failure skips the remaining disks; after success the output file is checked to
                // exist.
                if (!ret)
                {
                    break;
                }
                else
                {
                    if (!File.Exists(enum_write_disk))
                    {
                        HVBLog.WriteLine(string.Format("the file[{0}]is not exist", enum_write_disk));
                        ret = false;
                        break;
                    }
                }

            }

            // Any failure removes the whole backup directory, including files already copied for
            // earlier disks.
            if (!ret)
            {
                Directory.Delete(m_backupDir, true);
            }


            return ret;
        }

        /// <summary>
        /// Reads the LUN volume name from LunConfig.xml beside the executable. A missing file is
        /// replaced by a template whose writelun element holds NOTCONFIG and the call returns
        /// false; otherwise the first writelun value other than NOTCONFIG is returned through
        /// lun_path, or false when there is none.
        /// </summary>
        public static bool GetLunConfig(ref string lun_path)
        {
            XmlDocument xml = null;

            string execu_lun_config = execu_path+"LunConfig.xml";


            if (!System.IO.File.Exists(execu_lun_config))
            {
                xml = new XmlDocument();

                XmlDeclaration declaration = xml.CreateXmlDeclaration("1.0", "utf-8", null);
                xml.AppendChild(declaration);

                XmlElement root = xml.CreateElement("config");
                xml.AppendChild(root);

                XmlElement writelun = xml.CreateElement("writelun");
                writelun.InnerText = "NOTCONFIG";
                root.AppendChild(writelun);

                xml.Save(execu_lun_config);

                HVBLog.WriteLine(string.Format("get lun config failed,file not exist,file:" + execu_lun_config));
                return false;
            }

            xml = new XmlDocument();
            xml.Load(execu_lun_config);

            // A root not named config makes SelectSingleNode return null and the ChildNodes access
            // throw, and text that does not parse throws from Load.
            XmlNodeList list = xml.SelectSingleNode("config").ChildNodes;

            foreach (XmlNode child_node in list)
            {
                if (child_node.Name == "writelun")
                {
                    string write_lun_result = child_node.InnerText;
                    if (write_lun_result != "NOTCONFIG")
                    {
                        lun_path = write_lun_result;
                        return true;
                    }
                }
            }

            HVBLog.WriteLine(string.Format("get lun config failed, not config find,config file:" + execu_lun_config));
            return false;
        }

        /// <summary>
        /// Copies the free size, path and serial number of the first disk PacketHandler reports for
        /// the volume name; a failed lookup or an empty result gives false and leaves the ref
        /// arguments as they were.
        /// </summary>
        public static bool FindWriteLun(string lun_path,ref long free_size, ref string disk_path, ref string serialnumber)
        {
            List<LanFreeDiskInfo> enum_list = new List<LanFreeDiskInfo>();

            if (!PacketHandler.GetLanFreeDiskByVolumeName(lun_path, ref enum_list) || enum_list.Count == 0)
            {
                HVBLog.WriteLine(string.Format("find lan free disk failed when FindWriteLun.lun path:" + lun_path));
                return false;
            }

            LanFreeDiskInfo lan_free_disk = enum_list[0];

            free_size = lan_free_disk.free_size;
            disk_path = lan_free_disk.disk_path;
            serialnumber = lan_free_disk.serialnumber;

            return true;
        }

        /// <summary>
        /// Same lookup as the overload above, with the volume name read from LunConfig.xml; an
        /// unconfigured or missing file ends it before any disk lookup.
        /// </summary>
        public static bool FindWriteLun(ref long free_size, ref string disk_path, ref string serialnumber)
        {

            string lun_path = "";

            if (!GetLunConfig(ref lun_path))
            {
                return false;
            }
            else
            {
                List<LanFreeDiskInfo> enum_list = new List<LanFreeDiskInfo>();

                if (!PacketHandler.GetLanFreeDiskByVolumeName(lun_path, ref enum_list) || enum_list.Count == 0)
                {
                    HVBLog.WriteLine(string.Format("find lan free disk failed when FindWriteLun.lun path:" + lun_path));
                    return false;
                }


                LanFreeDiskInfo lan_free_disk = enum_list[0];

                free_size = lan_free_disk.free_size;
                disk_path = lan_free_disk.disk_path;
                serialnumber = lan_free_disk.serialnumber;

                return true;
            }


        }

        /// <summary>
        /// Returns the path and index of the first disk with the given serial number; the ref
        /// arguments are untouched when the lookup fails or finds nothing.
        /// </summary>
        public static bool FindReadLun(string serialnumber, ref string disk_path, ref int index)
        {
            List<LanFreeDiskInfo> enum_list = new List<LanFreeDiskInfo>();

            if (!PacketHandler.GetLanFreeDiskBySerialnumber(serialnumber, ref enum_list) || enum_list.Count == 0)
            {
                HVBLog.WriteLine(string.Format("find lan free disk failed when do FindReadLun.serialnumber:" + serialnumber));
                return false;
            }

            LanFreeDiskInfo lan_free_disk = enum_list[0];

            index = lan_free_disk.disk_index;
            disk_path = lan_free_disk.disk_path;

            return true;
        }

        /// <summary>
        /// Checks free space, then rewrites m_backupDir to an absolute path under the common
        /// application data folder and runs the copy. Space is measured for the first
        /// backslash-separated part of the original m_backupDir; e.g. store1\vm\ is checked at
        /// ...\mount_lanfree\store1.
        /// </summary>
        public bool DoLanFreeBackup()
        {
            bool bRet = true;
            string[] dir = m_backupDir.Split(new char[] { '\\' });

            HVBLog.WriteLine(string.Format("the lanfree task storage dir is {0}", m_backupDir));
            string full_backup_dir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + dir[0];
            HVBLog.WriteLine(string.Format("the lanfree mount basic dir is {0}", full_backup_dir));

            long s_free_size = HVBackup.FCManage.FCGetDiskFreeSizeByDir(full_backup_dir);
            // A negative size means the query failed; this is only logged and the copy goes ahead
            // without a space check.
            if (s_free_size < 0)
            {
                HVBLog.WriteLine(string.Format("get dir [{0}] disk free space failed ", full_backup_dir));
            }
            else
            {
                // The comparison uses the raw file lengths, so space that compression would save
                // is not counted.
                if (s_free_size < GetBackupFilesSize())
                {
                    HVBLog.WriteLine(string.Format("lan free disk space is not enough when DoLanFreeBackup,mount path[{0}],free size[{1}]", full_backup_dir, s_free_size));
                    error_code = (int)FsErrorCode.FS_ERR_NOT_ENOUGH_SPACE;
                    return false;
                }
            }

            // m_backupDir is changed in place, so the configuration and disk files written by
            // DoWriteLanFreeDisk use this absolute path.
            m_backupDir = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" + m_backupDir;
            HVBLog.WriteLine(string.Format("the lanfree task storage dir is {0}", m_backupDir));



            if (!DoWriteLanFreeDisk())
            {
                HVBLog.WriteLine(string.Format("write lan free disk failed when DoLanFreeBackup"));
                // Every copy failure, cancels included, is reported as FS_ERR_NO_LAN_FREE_DISK.
                error_code = (int)FsErrorCode.FS_ERR_NO_LAN_FREE_DISK;
                bRet = false;
            }
            else
            {
                error_code = 0;
                HVBLog.WriteLine(string.Format("copy all disk data is done,complete size[{0}]", m_llCompletedSize));
            }

            return bRet;
        }
        #endregion

        #region Full backup
        /// <summary>
        /// Deletes each snapshot of this machine whose name contains either backup prefix but not
        /// snaplabel; e.g. with label 'notconfig' every backup snapshot whose name lacks that text
        /// goes. Any exception gives false, and snapshots already removed stay removed.
        /// </summary>
        public bool RemoveSnapshotByName(string snaplabel)
        {
            if (m_vm == null)
            {
                return false;
            }

            try
            {

                // SettingType 5 selects this machine's snapshot setting data rather than its
                // current settings.
                ObjectQuery snapQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_VirtualSystemSettingData WHERE SystemName='{0}' and SettingType=5", m_vm["Name"].ToString()));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_scope, snapQuery);
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject snapshot in collection)
                {
                    var name = (string)snapshot["ElementName"];
                    if ((-1 != name.IndexOf("Full Backup Snapshot") || -1 != name.IndexOf("Difference Backup Snapshot")) && -1 == name.IndexOf(snaplabel))
                    {
                        DeleteVmSnapshot(snapshot);
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        //use in dif backup and dif lan free backup
        public bool CheckSnapShotExist(string snap_label)
        {
            // When the base snapshot is gone, backup snapshots are removed and the call blocks,
            // polling every 2 seconds with no limit, until no merge job is running, then reports
            // false.
            if (GetVirtualSystemBackupSnapshot(snap_label) == null)
            {
                RemoveSnapshotByName("notconfig");
                while (!CheckSnapshotMergeFinish())
                {
                    Thread.Sleep(2000);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the snapshot phase and returns an ack code while m_status moves from FS_TS_SNAPSHOT
        /// to FS_TS_ERROR or FS_TS_FINISH. For a differential backup the base snapshot must exist
        /// before a new one is taken. The LAN-free copy runs after FS_TS_FINISH is set, and its
        /// failure only deletes the snapshot and leaves error_code set; the method still returns
        /// FS_ACK_OK.
        /// </summary>
        public FsAckCode InitBackup()
        {
            m_status = FsTaskStatus.FS_TS_SNAPSHOT;

            // A machine that is no longer found ends the backup before any snapshot is taken.
            if (!InitService())
            {
                HVBLog.WriteLine(string.Format("init entry failed"));
                m_status = FsTaskStatus.FS_TS_ERROR;
                return FsAckCode.FS_ACK_VM_NOT_FOUND;
            }

            if (0 < m_link_length)
            {
                if (!CheckSnapShotExist(m_link_file))
                {
                    m_status = FsTaskStatus.FS_TS_ERROR;
                    error_code = (int)FsErrorCode.FS_ERR_NO_VALID_SNAP_CHAIN;
                    HVBLog.WriteLine(string.Format("full snap shot not exist when do dif backup."));
                    return FsAckCode.FS_ACK_INVALID_SNAP_CHAIN;
                }
            }

            if (!TaskSnapshot())
            {
                HVBLog.WriteLine(string.Format("TaskSnapshot failed"));
                m_status = FsTaskStatus.FS_TS_ERROR;
                return FsAckCode.FS_ACK_CREATE_SNAP_FAILED;
            }

            // ConductConfig also fails when the current disks do not extend the base backup's
            // disks; the new snapshot is then removed through m_snapcreatetime, since an empty
            // argument falls back to it.
            if (!ConductConfig(true))
            {
                HVBLog.WriteLine(string.Format("ConductConfig failed"));
                RemoveVirtualSystemSnapshot("");
                m_status = FsTaskStatus.FS_TS_ERROR;
                error_code = (int)FsErrorCode.FS_ERR_NO_VALID_SNAP_CHAIN;
                return FsAckCode.FS_ACK_INVALID_SNAP_CHAIN;
            }

            m_status = FsTaskStatus.FS_TS_FINISH;

            if (m_backupType == 1)
            {
                HVBLog.WriteLine(string.Format("DoLanFreeBackup begin"));
                if (!DoLanFreeBackup())
                {
                    // Removes the snapshot just taken by the timestamp recorded when it was
                    // located.
                    DelSnapshot(m_snapcreatetime);
                }
                HVBLog.WriteLine(string.Format("DoLanFreeBackup finish"));

            }


            
            return FsAckCode.FS_ACK_OK;
        }

        /// <summary>
        /// Asks the management service for a snapshot of m_vm, waits when a job is started, then
        /// locates the newest snapshot, records its timestamp and renames it with the Full or
        /// Difference prefix. The VmOffline code counts as success without a snapshot, so
        /// m_snapcreatetime keeps its earlier value.
        /// </summary>
        public bool TaskSnapshot()
        {
            bool bRet = false;
            ManagementBaseObject inParams =
                m_virtualSystemService.GetMethodParameters("CreateVirtualSystemSnapshot");
            inParams["SourceSystem"] = m_vm.Path.Path;

            ManagementBaseObject outParams =
                    m_virtualSystemService.InvokeMethod("CreateVirtualSystemSnapshot", inParams, null);

            uint retCode = (uint)outParams["ReturnValue"];
            // Started means the method started an asynchronous job, whose outcome must be waited on
            // before the snapshot can be looked up and renamed.
            if (retCode == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, m_scope))
                {
                    HVBLog.WriteLine(string.Format("Snapshot was created successfully."));
                    bRet = true;

                    // The new snapshot is found by the latest timestamp in its name, not from the
                    // job's output.
                    ManagementObject virtualSystemSnapshot = GetLastVirtualSystemSnapshot();
                    ModifyVMSnapshotName(virtualSystemSnapshot);
                }
                else
                {
                    HVBLog.WriteLine(string.Format("Failed to create snapshot VM"));
                }
            }
            else if (retCode == ReturnCode.Completed)
            {
                HVBLog.WriteLine(string.Format("Snapshot was created successfully."));
                bRet = true;

                ManagementObject virtualSystemSnapshot = GetLastVirtualSystemSnapshot();
                ModifyVMSnapshotName(virtualSystemSnapshot);
            }
            else if (retCode == (uint)VmCreateSnapshotOutCode.VmOffline)
            {
                HVBLog.WriteLine("Need not to create snapshot due to the pause status.");
                bRet = true;
            }
            else
            {
                // Any other return value is logged and gives false; the parameter objects are
                // disposed on each of these paths.
                HVBLog.WriteLine(string.Format("Create virtual system snapshot failed with error {0}", outParams["ReturnValue"]));
            }
            inParams.Dispose();
            outParams.Dispose();

            return bRet;
        }
        #endregion
        /// <summary>
        /// Fills m_config as GetVMInfo does but without the chain check or logging, and saves it
        /// under m_vmid in m_backupDir; it reports true in every case.
        /// </summary>
        public bool GetAndSaveVmConfig()
        {
            m_config.name = m_name;
            m_config.uuid = m_vmid;
            m_config.memSize = GetMemSize();
            m_config.cpuNum = GetCpuNumber();
            ulong size;
            m_config.disksInfo = GetDriverDisksInfo(out size);

            m_config.nicInfo = GetNicInfo();


            VMConfiger.SaveVMConfige(m_config, m_backupDir, m_vmid,false);

            return true;
        }

        /// <summary>
        /// Collects the configuration through GetVMInfo and saves it only when collection
        /// succeeded.
        /// </summary>
        private bool ConductConfig(bool bBackup = false)
        {
            if (!GetVMInfo())
            {
                HVBLog.WriteLine(string.Format("GetVMInfo failed"));
                return false;
            }

            VMConfiger.SaveVMConfige(m_config, m_backupDir, m_vmid,false);

            return true;
        }



        /// <summary>
        /// Returns the first setting data linked to the machine through Msvm_SettingsDefineState,
        /// or null after logging; memory, CPU, NIC and resource lookups go through this object.
        /// </summary>
        public ManagementObject GetSettingObject()
        {
            ManagementObjectCollection vmSettingObjects = m_vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);

            HVBLog.WriteLine(string.Format("Settings number: {0}", vmSettingObjects.Count));

            ManagementObject settingsObject = null;
            foreach (ManagementObject setting in vmSettingObjects)
            {
                settingsObject = setting;
                break;
            }

            if (settingsObject == null)
            {
                HVBLog.WriteLine(string.Format("get setting obj failed"));
            }

            return settingsObject;
        }

        /// <summary>
        /// All resource allocation entries of the settings; GetDriverDisksInfo and
        /// GetDriversBasicInfo filter them by ResourceType.
        /// </summary>
        public ManagementObjectCollection GetResourceObjects()
        {
            ManagementObjectCollection objs = m_settings.GetRelated("Msvm_ResourceAllocationSettingData");
            HVBLog.WriteLine(string.Format("ResourceObjects number: {0}", objs.Count));
            return objs;
        }

        /// <summary>
        /// Fills m_config in place; for a differential backup CheckFullSnapChatLink then strips
        /// every disk already in the base backup, so m_config ends up holding only the disks this
        /// backup copies.
        /// </summary>
        private bool GetVMInfo()
        {
            HVBLog.WriteLine(string.Format("GetVMInfo:"));
            m_config.name = m_name;
            m_config.uuid = m_vmid;
            m_config.memSize = GetMemSize();
            HVBLog.WriteLine(string.Format("     MemSize: {0}", m_config.memSize));

            m_config.cpuNum = GetCpuNumber();
            HVBLog.WriteLine(string.Format("     CpuNumber: {0}", m_config.cpuNum));

            ulong size;
            m_config.disksInfo = GetDriverDisksInfo(out size);
            if ( m_link_length > 0 && !CheckFullSnapChatLink(ref m_config.disksInfo) )
            {
                return false;
            }
            HVBLog.WriteLine(string.Format("     DriverNumber: {0}", m_config.disksInfo.Count));

            m_config.nicInfo = GetNicInfo();
            HVBLog.WriteLine(string.Format("     nicCount: {0}", m_config.nicInfo.Count));
            
            return true;
        }

        /// <summary>
        /// For each synthetic adapter reads MAC, static-MAC flag and name, and resolves the switch
        /// from the first Connection entry, empty when none matches. A null or empty Connection
        /// array makes the indexing throw.
        /// </summary>
        private List<Nic> GetNicInfo()
        {
            ManagementObjectCollection nics = m_settings.GetRelated("Msvm_SyntheticEthernetPortSettingData");
            List<Nic> nicsInfo = new List<Nic>();

            foreach (ManagementObject nic in nics)
            {
                Nic nicInfo = new Nic();
                nicInfo.mac = (string)nic["Address"];
                nicInfo.staticmacaddress = (bool)nic["StaticMacAddress"];
                nicInfo.elementname = (string)nic["ElementName"];
                string[] switchPort = (string[])nic["Connection"];
                ManagementObject vSwitch = GetVirtualSwitch(switchPort[0]);
                if (vSwitch != null)
                    nicInfo.connection = (string)vSwitch["Name"];
                else
                    nicInfo.connection = "";

                nicsInfo.Add(nicInfo);
            }

            return nicsInfo;
        }

        /// <summary>
        /// Scans every switch and returns the first whose Name is a substring of the port path,
        /// e.g. a path containing ABC matches a switch named ABC; null when none match.
        /// </summary>
        private ManagementObject GetVirtualSwitch(string switchPortName)
        {
            string switchQuery = string.Format("select * from Msvm_VirtualSwitch");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_scope, new ObjectQuery(switchQuery));
            ManagementObjectCollection collection = searcher.Get();
            ManagementObject vSwitch = null;

            foreach (ManagementObject switchObj in collection)
            {
                string switchName = (string)switchObj["Name"];
                if (switchPortName.Contains(switchName))
                {
                    vSwitch = switchObj;
                    break;
                }
            }

            searcher.Dispose();

            return vSwitch;
        }

        /// <summary>
        /// Returns the first port of the switch whose CIM DTD 2.0 text contains the given name,
        /// lowercasing both sides so case is ignored; null when none match.
        /// </summary>
        private ManagementObject GetVirtualSwitchPort(ManagementObject virtualSwitch, string switchPortName)
        {
            ManagementObjectCollection vSwitchPorts = virtualSwitch.GetRelated("Msvm_SwitchPort", "Msvm_HostedAccessPoint", null, null, "Dependent", "Antecedent", false, null);
            ManagementObject vSwitchPort = null;

            foreach (ManagementObject port in vSwitchPorts)
            {
                string port_name = switchPortName.ToLower();
                string port_text = port.GetText(System.Management.TextFormat.CimDtd20).ToLower();
                if (port_text.Contains(port_name))
                {
                    vSwitchPort = port;
                    break;
                }
            }

            return vSwitchPort;
        }

        /// <summary>
        /// Builds one entry per DVD drive and gives each the same full disk list, because
        /// GetDriverDisksInfo takes no drive argument.
        /// </summary>
        private List<DriverInfo> GetDriversInfo()
        {
            List<DriverInfo> driversInfo = GetDriversBasicInfo();
            foreach (DriverInfo driverInfo in driversInfo)
            {
                ulong size;
                driverInfo.disksInfo = GetDriverDisksInfo(out size);
            }
            return driversInfo;
        }

        /// <summary>
        /// Loads the base backup's saved configuration for m_link_file and removes each of its
        /// disks from the current list, matching paths case-insensitively. A base disk missing from
        /// the current list is tolerated only when its path contains .avhd; any other miss, a
        /// failed load, or nothing left to copy gives false. E.g. base [a.vhd, a_1.avhd] and
        /// current [a.vhd, a_2.avhd] leaves [a_2.avhd] and returns true.
        /// </summary>
        private bool CheckFullSnapChatLink(ref List<DiskInfo> disksinfo)
        {
            bool full_vmconfig_success = true;
            VMInfo full_config = VMConfiger.GetFullVMConfig(this.m_link_file, "", m_vmid, ref full_vmconfig_success);

            if (!full_vmconfig_success)
            {
                return false;
            }

            foreach (DiskInfo full_diskinfo in full_config.disksInfo)
            {
                string full_file = full_diskinfo.path;

                HVBLog.WriteLine(string.Format("compare conf disk path:[{0}]", full_file));

                DiskInfo match = disksinfo.Find(s => string.Equals(s.path, full_file, StringComparison.CurrentCultureIgnoreCase));

                if (match != null)
                {
                    disksinfo.Remove(match);
                }
                else if (full_file.IndexOf(".avhd") != -1 && match == null)
                {
                    HVBLog.WriteLine(string.Format("disk path[{0}] is a diff disk , don't have to check", full_file));
                }
                else
                {
                    HVBLog.WriteLine(string.Format("CheckFullSnapChatLink failed,disk:{0}", full_file));
                    return false;
                }
            }

            // The list is edited in place, so disks already removed stay removed even when this
            // check fails.
            if (disksinfo.Count == 0)
            {
                HVBLog.WriteLine(string.Format("CheckFullSnapChatLink,no disk to backup."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Follows each connection of each disk resource through VMDiskService.GetHardDiskParent,
        /// recording the path returned at each step and moving on to it. E.g. lookups returning P,
        /// then B, then no parent record P as tail and B; a connection with no parent gives one
        /// tail record of itself. disk_total_size adds, per resource, the first nonzero size seen:
        /// the block size when the first lookup finds no parent, else the first max internal size.
        /// </summary>
        public List<DiskInfo> GetDriverDisksInfo(out ulong disk_total_size)
        {
            List<DiskInfo> disksInfo = new List<DiskInfo>();

            // We will find all of the disk image files.
            ManagementObjectCollection resourceObjects = GetResourceObjects();
            disk_total_size = 0;
            foreach (ManagementObject res in resourceObjects)
            {
                ushort resType = (ushort)res["ResourceType"];
                if (resType == (ushort)ResType.Disk)
                {
                    ulong maxInternalSize = 0;

                    #region disk controller

                    // The resource's Parent object supplies the Address stored on each disk, and
                    // that object's Parent supplies the controller's name and ResourceType.
                    string vmContrlName = (string)res["Parent"];
                    ManagementObject vmContrl = 
                        new ManagementObject(vmContrlName);

                    string controllerName = (string)vmContrl["Parent"];
                    ManagementObject controller =
                        new ManagementObject(controllerName);

                    //disk_controller
                    string name = (string)controller["ElementName"];
                    HVBLog.WriteLine(string.Format("controller:{0}", name));
                    ushort controllerType = (ushort)controller["ResourceType"];

                    #endregion

                    string[] disks = (string[])res["Connection"];
                    foreach (string connection in disks)
                    {
                        string diskPath = connection;
                        bool bChain = true;
                        bool tail = true;
                        do
                        {
                            string lastDisk;
                            long maxIntSize,blockSize;
                            // When no parent is returned the current path is treated as the end of
                            // the chain. It is still recorded unless earlier disks of this chain were
                            // already collected, in which case the loop stops without adding it again.
                            if (!VMDiskService.GetHardDiskParent(m_scope, diskPath, out lastDisk, out maxIntSize, out blockSize))
                            {
                                lastDisk = diskPath;
                                bChain = false;
                                if (maxInternalSize == 0)
                                {
                                    maxInternalSize = (ulong)blockSize;
                                }

                                // 如果当前磁盘链中包含多个磁盘，则我们必须
                                // 已经在前面发现了基础磁盘（只读磁盘），则我
                                // 们不再需要获得当前磁盘（可写磁盘）的磁盘大
                                // 小，所以直接退出，如果当前磁盘链中仅包含当
                                // 前磁盘，则我们需要尝试从此处获得当前磁盘的
                                // 大小
                                if (!tail)
                                {
                                    break;
                                }
                            }

                            DiskInfo disk = new DiskInfo();
                            disk.path = lastDisk;
                            disk.tail = tail;

                            System.IO.FileInfo fi = new System.IO.FileInfo(disk.path);
                            // FileInfo.Length throws for a missing file, which ends the whole
                            // collection with an exception.
                            disk.size = fi.Length;
                            disk.max_internal_size = maxIntSize;
                            disk.controller_type = controllerType;
                            // int.Parse throws when the Address text is not numeric.
                            disk.address = int.Parse((string)vmContrl["Address"]);

                            disksInfo.Add(disk);

                            HVBLog.WriteLine(string.Format("Disk Info: {0},Max internal Size{1},Real Size: {2}", lastDisk, maxIntSize, fi.Length));
                            diskPath = lastDisk;
                            tail = false;

                            if (maxInternalSize == 0)
                            {
                                maxInternalSize = (ulong)maxIntSize;
                            }

                        } while (bChain);
                    }
                    disk_total_size += maxInternalSize;
                }
            }

            // Keeps only the first entry per exact, case-sensitive path; e.g. a base disk shared
            // by two connections is listed once, with the tail flag and controller data of its
            // first record.
            var disksInfoSingle = disksInfo.Where((x, i) => disksInfo.FindIndex(z => z.path == x.path) == i).ToList();

            return disksInfoSingle;
        }

        /// <summary>
        /// One entry per DVD resource, holding only its parsed Address; the other fields keep their
        /// defaults.
        /// </summary>
        public List<DriverInfo> GetDriversBasicInfo()
        {
            List<DriverInfo> driversInfo = new List<DriverInfo>();

            ManagementObjectCollection resourceObjects = GetResourceObjects();
            foreach (ManagementObject res in resourceObjects)
            {
                ushort resType = (ushort)res["ResourceType"];
                if (resType == (ushort)ResType.DVD)
                {
                    string address = (string)res["Address"];
                    DriverInfo driverInfo = new DriverInfo();
                    driverInfo.address = int.Parse(address);
                    driversInfo.Add(driverInfo);
                }
            }
            return driversInfo;
        }

        /// <summary>
        /// Takes VirtualQuantity of the first memory setting; with none, memObj stays null and the
        /// access throws, and a value beyond Int32 range makes Parse throw.
        /// </summary>
        private int GetMemSize()
        {
            ManagementObjectCollection memObjs = m_settings.GetRelated("Msvm_MemorySettingData");
            ManagementObject memObj = null;
            foreach (ManagementObject mem in memObjs)
            {
                memObj = mem;
                break;
            }
            return Int32.Parse(memObj["VirtualQuantity"].ToString());
        }

        /// <summary>
        /// Same pattern as GetMemSize for the first processor setting's VirtualQuantity.
        /// </summary>
        private int GetCpuNumber()
        {
            ManagementObjectCollection cpuObjs = m_settings.GetRelated("Msvm_ProcessorSettingData");
            ManagementObject cpuObj = null;
            foreach (ManagementObject cpu in cpuObjs)
            {
                cpuObj = cpu;
                break;
            }
            return Int32.Parse(cpuObj["VirtualQuantity"].ToString());
        }

        /// <summary>
        /// Picks the snapshot whose name ends with the latest bracketed timestamp: the text after
        /// the last '(' minus its final character, with '-' turned into spaces, parsed in the
        /// current culture. A name that does not parse throws.
        /// </summary>
        private ManagementObject GetLastVirtualSystemSnapshot()
        {
            System.Management.ManagementObjectCollection Snapshots = m_vm.GetRelated(
                        "Msvm_VirtualSystemsettingData",
                        "Msvm_PreviousSettingData",
                        null,
                        null,
                        null,
                        null,
                        false,
                        null);
            string unique_id = "";

            // find out the history settings data one by one (find the latest one be finding unique_id max)
            ManagementObject snapShot = null;
            // Starting at midnight today means only snapshots timed later today can be chosen;
            // with none, null is returned and m_snapcreatetime becomes empty.
            DateTime max_time = DateTime.Today;
            foreach (ManagementObject snap_temp in Snapshots)
            {
                HVBLog.WriteLine(string.Format("{0}", snap_temp.Path.Path));
                HVBLog.WriteLine(string.Format("{0}", snap_temp["ElementName"]));

                string temp_unique_id = (string)snap_temp["ElementName"];
                temp_unique_id = temp_unique_id.Substring(temp_unique_id.LastIndexOf("(") + 1);
                temp_unique_id = temp_unique_id.Substring(0, temp_unique_id.Length - 1);

                DateTime snap_time = DateTime.Parse(temp_unique_id.Replace('-', ' '));
                if (DateTime.Compare(snap_time, max_time) > 0)
                {
                    max_time = snap_time;
                    unique_id = temp_unique_id;
                    snapShot = snap_temp;
                }
            }
            // The stored text keeps its '-' characters, the same form
            // GetVirtualSystemBackupSnapshot cuts from names when matching.
            m_snapcreatetime = unique_id;
            return snapShot;
        }

        /// <summary>
        /// Ignores null; otherwise asks the management service to remove the snapshot, waits when a
        /// job starts, logs the outcome and disposes the parameters and the snapshot object, so
        /// callers must not use it afterwards.
        /// </summary>
        public void DeleteVmSnapshot(ManagementObject vmSnapshot)
        {
            if (vmSnapshot != null)
            {
                // Remove a snapshot
                ManagementBaseObject inParams =
                    m_virtualSystemService.GetMethodParameters("RemoveVirtualSystemSnapshot");
                inParams["SnapshotSettingData"] = vmSnapshot.Path.Path;

                ManagementBaseObject outParams =
                    m_virtualSystemService.InvokeMethod("RemoveVirtualSystemSnapshot", inParams, null);

                // Started means an asynchronous job; its failure is only logged and the snapshot
                // object is disposed either way.
                if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
                {
                    if (Utility.JobCompleted(outParams, m_scope))
                    {
                        HVBLog.WriteLine(string.Format("Snapshot was removed successfully."));
                    }
                    else
                    {
                        HVBLog.WriteLine(string.Format("Failed to remove snapshot VM"));
                    }
                }
                else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
                {
                    HVBLog.WriteLine(string.Format(inParams["SnapshotSettingData"].ToString()));
                    HVBLog.WriteLine(string.Format("Snapshot was removed successfully."));
                }
                else
                {
                    HVBLog.WriteLine(
                        string.Format("Remove virtual system snapshot failed with error {0}", outParams["ReturnValue"]));
                }
                inParams.Dispose();
                outParams.Dispose();

                vmSnapshot.Dispose();
            }
        }

        /// <summary>
        /// Finds this machine's snapshot whose bracketed name suffix equals the given text, or
        /// m_snapcreatetime when the argument is empty; e.g. 'X - (abc)' has suffix abc. The
        /// comparison is ordinal and exact, and an unset m_vm, no match or a failed query gives
        /// null.
        /// </summary>
        private ManagementObject GetVirtualSystemBackupSnapshot(string snapcreatetime)
        {

            if (m_vm == null)
            {
                return null;
            }
            string snapshotcreatetime = m_snapcreatetime;
            if (snapcreatetime != "")
            {
                snapshotcreatetime = snapcreatetime;
            }

            ManagementObject fresult = null;
            try
            {

                ObjectQuery snapQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_VirtualSystemSettingData WHERE SystemName='{0}' and SettingType=5",m_vm["Name"].ToString())); 
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_scope, snapQuery);
                ManagementObjectCollection collection = searcher.Get();

                foreach (ManagementObject snapshot in collection)
                {
                    var name = (string)snapshot["ElementName"];
                    name = name.Substring(name.LastIndexOf("(") + 1);
                    name = name.Substring(0, name.Length - 1);
                    if (string.Equals(snapshotcreatetime,name))
                    {
                        fresult = snapshot;
                        break;
                    }
                }
            }
            catch
            {
                return null;
            }

            return fresult;
        }



        /// <summary>
        /// A null lookup result makes the delete a no-op, so a missing snapshot passes silently.
        /// </summary>
        public void RemoveVirtualSystemSnapshot(string snapcreatetime)
        {
            ManagementObject vmSnapshot = GetVirtualSystemBackupSnapshot(snapcreatetime);
            DeleteVmSnapshot(vmSnapshot);
        }

        /// <summary>
        /// Keeps the bracketed suffix, '(' included, and sets the prefix by m_link_length, e.g.
        /// 'Name (x)' becomes 'Full Backup Snapshot - (x)', then saves it through
        /// ModifyVirtualSystem. RemoveSnapshotByName later matches on these prefixes; the outcome
        /// goes to the console only and is not returned. A null snapshot makes the first access
        /// throw.
        /// </summary>
        private void ModifyVMSnapshotName(ManagementObject snapshot)
        {
            string SS_create_time = (string)snapshot["ElementName"];

            SS_create_time = SS_create_time.Substring(SS_create_time.LastIndexOf("("));
            if (!(m_link_length > 0))
                snapshot["ElementName"] = "Full Backup Snapshot - " + SS_create_time;
            else
                snapshot["ElementName"] = "Difference Backup Snapshot - " + SS_create_time;


            // A separate scope and service object for root\virtualization are created here and the
            // service is disposed at the end, instead of using m_scope and m_virtualSystemService.
            ManagementScope scope
                = new ManagementScope("root\\virtualization", null);
            ManagementObject virtualSystemService
                = Utility.GetServiceObject(scope,
                                    "Msvm_VirtualSystemManagementService");
            ManagementBaseObject inParams =
                virtualSystemService.GetMethodParameters("ModifyVirtualSystem");
            inParams["ComputerSystem"] = m_vm.Path.Path;
            inParams["SystemsettingData"] = snapshot.GetText(TextFormat.CimDtd20);

            ManagementBaseObject outParams =
                virtualSystemService.InvokeMethod("ModifyVirtualSystem", inParams, null);

            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                if (Utility.JobCompleted(outParams, scope))
                {
                    Console.WriteLine("VM '{0}' was renamed successfully.", m_vm["ElementName"]);
                }
                else
                {
                    Console.WriteLine("Failed to Modify VM");
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                Console.WriteLine("VM '{0}' was renamed successfully.", m_vm["ElementName"]);
            }
            else
            {
                Console.WriteLine("Failed to modify VM. Error {0}",
                     outParams["ReturnValue"]);
            }
            inParams.Dispose();
            outParams.Dispose();
            virtualSystemService.Dispose();
        }

        #region Property members

        /// <summary>
        /// Timestamp key of the base snapshot for a differential backup; it is also passed to
        /// VMConfiger.GetFullVMConfig to load that backup's saved configuration.
        /// </summary>
        public string m_link_file;
        /// <summary>
        /// Positive means differential: the base snapshot and disk chain are checked and the new
        /// snapshot gets the Difference prefix.
        /// </summary>
        public int m_link_length;

        /// <summary>
        /// Moved by InitBackup through FS_TS_SNAPSHOT to FS_TS_ERROR or FS_TS_FINISH.
        /// </summary>
        public FsTaskStatus m_status;
        public string m_serialnumber;
        #endregion

        #region Data members

        /// <summary>
        /// Machine display name read by InitService and written into saved configurations.
        /// </summary>
        private string m_name;
        private string m_vmid;
        /// <summary>
        /// Target folder set by SetBackupInfo; DoLanFreeBackup replaces it with an absolute path
        /// under common application data.
        /// </summary>
        private string m_backupDir;
        private int m_compress_mode;
        
        /// <summary>
        /// Value 1 selects the LAN-free copy at the end of InitBackup.
        /// </summary>
        private int m_backupType;
        private string m_target_wwn;
        private int m_lun_number;

        /// <summary>
        /// Shared scope from SystemService; this and the three objects below are set by
        /// InitService, and the objects are released in the finalizer.
        /// </summary>
        private ManagementScope m_scope;
        private ManagementObject m_virtualSystemService;
        private ManagementObject m_vm;
        private ManagementObject m_settings;

        /// <summary>
        /// Configuration of the current run; GetBackupFiles, GetVmFiles and GetVmFile read its disk
        /// list.
        /// </summary>
        private VMInfo m_config;

        /// <summary>
        /// Copy queue used by BackupFile for the path that does not go through the LAN-free copy.
        /// </summary>
        private FileCopy m_FileCopy;

        #endregion
    }
}
