/*
 * Restores a Hyper-V virtual machine from a backup point. SetRestoreInfo must run first, because
 * it fixes the recovery mode and the folders that every later step uses. StartRestore either
 * copies a lan-free backup into the restore folder, decompressing LZOP disk data chunk by chunk,
 * or reads the already restored configuration. It then merges differencing-disk chains through the
 * WMI image service, creates the VM, and records the original-to-new VM ID in VMMap.xml. The disk
 * and config data live in m_vmInfo, which is loaded lazily by GetRecoverFile or StartRestore.
 * Cancel sets a flag that the copy loop and StartRestore poll. Failed or cancelled restores remove
 * the storage folder through DeleteStorageDirForce, which falls back to a file-by-file delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using CommonUtil;
using HVBackup;

namespace HyperVBackup
{
    internal class VMRecover
    {
  
        /// <summary>
        /// The backup's original VM ID. It names the per-VM subfolder, serves as the uuid given to
        /// the new VM, and is the OrgID key in VMMap.xml.
        /// </summary>
        public string m_vmID;
        private string m_newName;
        private string m_backupDir;
        private string m_fullBackupDir;
        private string m_restoreDir;
        private string m_storeDir;
        private VMInfo m_vmInfo;
        private VMInfo m_fullvmInfo;
        private bool m_bCanceled;
        private FileCopy m_FileCopy = new FileCopy();
        /// <summary>
        /// Cached sum of disk sizes from GetTotalSize. A value of zero means "not yet computed".
        /// </summary>
        private long m_llTotalSize = 0;
        /// <summary>
        /// Progress counter. It adds the bytes read from each source file, which for LZOP disks is
        /// compressed input, not decompressed output.
        /// </summary>
        private long m_llCopySize = 0;
        private int m_cover;
        private int m_mode;
        private int m_compress_mode;    
        /// <summary>
        /// m_vmInfo starts null, so the first GetRecoverFile or StartRestore call loads the VM
        /// configuration from the restore folder.
        /// </summary>
        public VMRecover(string vmID)
        {
            m_vmID = vmID;
            m_cover = 0;
            m_bCanceled = false;
            m_vmInfo = null;
        }

        /**
 * @brief 根据客户端传入的参数设置还原
 *
 * @param newName newName 还原的虚机名称
 * @param backupDir backupDir 备份存储路径
 * @param restoreDir restoreDir 还原路径
 * @param compress_mode compress_mode 压缩模式
 *
 * @returns    true:成功 false:失败
 */
        public bool SetRestoreInfo(string newName, string backupDir, string restoreDir, int cover, int recover_mode,string vm_dir, string fullBackupDir,int compress_mode)
        {
            // Returns true on every path; a failing CreateDirectory throws instead. An empty
            // m_fullBackupDir marks "no full backup point" for DoLanFreeRecovery and
            // CopyDisksData.
            m_cover = cover;
            m_newName = newName;
            m_mode = recover_mode;
            m_compress_mode = compress_mode;
            if ((int)FsRecoverMode.HYPERV_RM_MNT != recover_mode)
            {
                // Outside mount mode, the backup paths get backslash separators, and the VM is
                // restored into a subfolder named after the VM ID. For example, restoreDir "D:\r"
                // and ID "abc" give "D:\r\abc".
                m_backupDir = backupDir;
                m_backupDir = m_backupDir.Replace('/', '\\');
                m_fullBackupDir = fullBackupDir;
                m_fullBackupDir = m_fullBackupDir.Replace('/', '\\');
                //restoreDir为存储空间下的根目录，如果不创建vmid文件夹，那么在还原该VM的发数据时会对存储机的根目录进行遍历，导致在根目录下的所有文件夹下的文件都下载到虚机上
                m_restoreDir = restoreDir + '\\' + m_vmID;
                Directory.CreateDirectory(m_restoreDir);
            }
            else
            {
                // In mount mode, no data is copied from a backup folder. The restore folder is
                // used as given, and the new VM's own files go under vm_dir\<VM ID>, held in
                // m_storeDir.
                m_backupDir = "";
                m_fullBackupDir = "";
                m_restoreDir = restoreDir;
                m_storeDir = vm_dir + '\\' + m_vmID;
                Directory.CreateDirectory(m_storeDir);
            }

            HVBLog.WriteLine("GetVMInfo Success");

            return true;
        }

        /**
     * @brief 获得恢复路径接口
     *
     * @returns   新生成虚机的绝对路径
     */
        public string getStoragePath()
        {
            return m_restoreDir;
        }
        /**
 * @brief 根据备份VHD文件名获得备份时的磁盘大小
 *
 * @param filename 需要查找的文件名
 * @param filesize 备份时的VHD磁盘大小
 *
 * @returns   原磁盘文件名，未找到时为null
 */
        public string GetRecoverFile(string filename, ref long filesize)
        {
            // The first call reads the restored config with a false flag, unlike the true flag
            // StartRestore passes, and then adds the full-point disk list.
            if (m_vmInfo == null)
            {
                m_vmInfo = VMConfiger.GetRestoreVMConfig(m_restoreDir,false);
                VMConfiger.GetFullPointDisks(m_restoreDir, ref m_vmInfo);
            }
            // Backup disk files carry the original names with spaces turned into underscores, so
            // each known path is converted the same way before comparing. For example, "C:\VM\my
            // disk.vhdx" matches "my_disk.vhdx" and returns "my disk.vhdx". Full-point disks are
            // searched first, so a name in both lists takes the full-point size.
            for (int i = 0; i < m_vmInfo.fulldisksInfo.Count; i++)
            {
                string file_name = Path.GetFileName(m_vmInfo.fulldisksInfo[i].path.Replace(@" ", @"_"));
                if (file_name.CompareTo(filename) == 0)
                {
                    filesize = m_vmInfo.fulldisksInfo[i].size;
                    return Path.GetFileName(m_vmInfo.fulldisksInfo[i].path);
                }
            }

            for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
            {
                string file_name = Path.GetFileName(m_vmInfo.disksInfo[i].path.Replace(@" ", @"_"));
                if (file_name.CompareTo(filename) == 0)
                {
                    filesize = m_vmInfo.disksInfo[i].size;
                    return Path.GetFileName(m_vmInfo.disksInfo[i].path);
                }
            }

            // No match leaves filesize unchanged.
            return null;
        }

        public long GetTotalSize()
        {
            // The total is computed once, then reused. Before m_vmInfo is loaded it stays 0, and a
            // total that sums to 0 is recomputed on each call. Only the disksInfo lists count, not
            // fulldisksInfo.
            if (m_llTotalSize == 0 && m_vmInfo != null)
            {

                for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
                {

                    m_llTotalSize += m_vmInfo.disksInfo[i].size;
                }
                if (m_fullvmInfo != null)
                {
                    for (int j = 0; j < m_fullvmInfo.disksInfo.Count; j++)
                    {

                        m_llTotalSize += m_fullvmInfo.disksInfo[j].size;
                    }
                }

            }
            return m_llTotalSize;
        }
        public void Cancel()
        {
            // Stops the queued FileCopy downloads at once. CopyFileProcess sees the flag only
            // after finishing its current chunk, so up to one more 2 MiB block is written.
            m_FileCopy.Cancel();
            m_bCanceled = true;
        }
        public long GetCompletedSize()
        {
            return m_llCopySize;
        }

        public bool CopyFileProcess(string SrcFile,string DstFile,bool is_compressed)
        {
            // The source is opened outside any try block, so a missing or locked source throws to
            // the caller. A target that cannot be created closes the source and returns false.
            bool ret = true;
            // A target that already exists, left by an earlier run, is overwritten.
            FileStream readFile = new FileStream(SrcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            FileStream writeFile;
            try
            {
                writeFile = new FileStream(DstFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            }
            catch (Exception TheException)
            {
                HVBLog.WriteLine(String.Format("open disk failed.ex:{0}", TheException.Message));
                readFile.Close();
                return false;
            }
            FileInfo srcFileInfo = new FileInfo(SrcFile);
            
            long llFileSize = srcFileInfo.Length;
            // Input and output buffers are each 2 MiB. One input chunk may decompress to more than
            // the output buffer holds, which is why the drain loop below exists.
            const int read_buffer_size = 2 * 1024 * 1024;
            byte[] buffer = new byte[read_buffer_size];
            ulong compress_buffer_size = 2 * 1024 * 1024;
            byte[] compress_buffer = new  byte[compress_buffer_size];

            ClrCompress.ClrDsCompress  dscompress = new ClrCompress.ClrDsCompress();
            // Decompression runs only when the job uses LZOP and the caller marks the file as
            // compressed. Config files are passed false and are copied byte for byte.
            if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP && is_compressed)
            {
                dscompress.ClrDsDeCompressInit();
            }
            int read_length = 0;
            while (true)
            {
                try
                {
                    read_length = readFile.Read(buffer, 0, read_buffer_size);
                    //Continue reading to the end of the stream
                    if (read_length == 0)
                    {
                        HVBLog.WriteLine(String.Format("read file{0} to write file{1} is done", SrcFile, DstFile));
                        break;
                    }

                    // buffer_size tells the decompressor how many input bytes are valid: the full
                    // 2 MiB, or the short final read. For example, a 5 MiB source is read as 2, 2
                    // and 1 MiB, and the last call passes 1048576.
                    ulong buffer_size = read_buffer_size;
                    if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP && is_compressed)
                    {
                        FsCompressAction action = FsCompressAction.LZOP_RUN;
                        if (read_length != read_buffer_size)
                        {
                            buffer_size = (ulong)read_length;
                        }
                        int status = (int)DSCompressStatus.COMPRESS_STATUS_COMPLETED;
                        // The first call writes whatever output fits in the 2 MiB buffer. While
                        // the status stays CONTINUE, the same input is passed again to collect the
                        // remaining output.
                        ulong decode_buffer_size = dscompress.ClrDsDeCompressData(buffer, buffer_size, compress_buffer, compress_buffer_size, ref status, (int)action);
                        writeFile.Write(compress_buffer, 0, (int)decode_buffer_size);
                        while (status == (int)DSCompressStatus.COMPRESS_STATUS_CONTINUE)
                        {
                            decode_buffer_size = dscompress.ClrDsDeCompressData(buffer, buffer_size, compress_buffer, compress_buffer_size, ref status, (int)action);
                            Console.WriteLine(String.Format("before uncompress{0},after uncompressed{1}", buffer_size, decode_buffer_size));
                            writeFile.Write(compress_buffer, 0, (int)decode_buffer_size);
                        }
                        // Failure is checked only after the drain loop ends, so output already
                        // produced from this chunk has been written.
                        if (status == (int)DSCompressStatus.COMPRESS_STATUS_FAILED)
                        {
                            Console.WriteLine(String.Format("decompress action is failed"));
                            ret = false;
                            break;
                        }
                    }
                    else
                    {
                        writeFile.Write(buffer, 0, read_length);
                    }
                    m_llCopySize += read_length;

                    // Cancellation is polled once per chunk, after the chunk is written and
                    // counted.
                    if (m_bCanceled)
                    {
                        HVBLog.WriteLine(String.Format("user cancle recover task!"));
                        ret = false;
                        break;
                    }
                }
                catch (Exception TheException)
                {
                    // An exception ends the copy with false, and the chunk being handled is still
                    // added to progress.
                    m_llCopySize += read_length;
                    HVBLog.WriteLine(String.Format("write disk failed.ex:{0}", TheException.Message));
                    ret = false;
                    break;
                }
            }
            // Both streams are closed after the loop on every exit from it. The decompressor
            // session is ended after them, pairing the earlier init.
            readFile.Close();
            readFile.Dispose();
            writeFile.Flush();
            writeFile.Close();
            writeFile.Dispose();
            if (m_compress_mode == (int)FsCompressMode.COMPRESS_WITH_LZOP && is_compressed)
            {
                dscompress.ClrDsCompressEnd();
            }

            return ret;
        }
        public bool DoLanFreeRecovery()
        {
            //read config to find the backup path
            //copy vmconfig to restore path (rename)
            //copy data to restore path (batch read to batch write)
            // Lan-free backups are read from a mount folder under ProgramData, and m_backupDir
            // becomes a path relative to it. This prefixing mutates the field, so the method must
            // run only once per instance.
            m_backupDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hyper-V-Backup\HVBackup\mount_lanfree\" + m_backupDir;
            // The incremental point's config becomes vmconfig.xml in the restore folder. A full
            // point's config is copied beside it as vmconfig2.xml, and both are read by
            // LanFreeGetVmconfig.
            string DstConfigfile = m_restoreDir + "\\vmconfig.xml";
            string SrcConfigfile = m_backupDir + "\\vmconfig.xml";

            if(!CopyFileProcess(SrcConfigfile,DstConfigfile,false))
                return false;

            if (m_fullBackupDir != "")
            {
                m_fullBackupDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Hyper-V-Backup\HVBackup\mount_lanfree\" + m_fullBackupDir;
                string DstFullConfigfile = m_restoreDir + "\\vmconfig2.xml";
                string SrcFullConfigfile = m_fullBackupDir + "\\vmconfig.xml";
                if (!CopyFileProcess(SrcFullConfigfile, DstFullConfigfile, false))
                    return false;
            }

            //set m_vmInfo to convert data from LanFreeGetVmconfig
            m_vmInfo = new VMInfo();
            // LanFreeGetVmconfig fills the fresh VMInfo from the configs just copied. The disk
            // paths it yields are the destinations used below.
            VMConfiger.LanFreeGetVmconfig(m_restoreDir, ref m_vmInfo);
            string vdisk_dir = m_restoreDir + "\\Virtual Hard Disks\\";
            if (!Directory.Exists(vdisk_dir))
            {
                Directory.CreateDirectory(vdisk_dir);
            }
            //copy disk 
            foreach (DiskInfo diskfile in m_vmInfo.disksInfo)
            {
                // Each source disk is found by its name under the backup folder and written to the
                // path from the config. A missing source is only logged and skipped, while a
                // failed copy stops the restore at once and leaves earlier files in place.
                string SrcDiskile = m_backupDir + "\\" + diskfile.name;
                if (File.Exists(SrcDiskile))
                {
                    string DstDiskfile = diskfile.path;
                    if(!CopyFileProcess(SrcDiskile,DstDiskfile,true))
                        return false;
                }
                else
                {
                    HVBLog.WriteLine(String.Format("the backup disk[{0}] is not exist", SrcDiskile));
                }
            }
            if (m_fullBackupDir != "")
            {
                foreach (DiskInfo diskfile in m_vmInfo.fulldisksInfo)
                {
                    // Full-point disks come from the full backup folder, which was prefixed above
                    // only when it is not empty.
                    string SrcDiskile = m_fullBackupDir + "\\" + diskfile.name;
                    if (File.Exists(SrcDiskile))
                    {
                        string DstDiskfile = diskfile.path;
                        if (!CopyFileProcess(SrcDiskile, DstDiskfile,true))
                            return false;
                    }
                    else
                    {
                        HVBLog.WriteLine(String.Format("the full point backup disk[{0}] is not exist", SrcDiskile));
                    }
                }
            }
            return true;
        }
        //for vmconfig delete backup path
        public string GetBackupStoragePath()
        {
            return m_backupDir;
        }

        /// <summary>
        /// The mode argument picks the data path here. The folders and VM creation use m_mode from
        /// SetRestoreInfo.
        /// </summary>
        public bool StartRestore(int mode)
        {
            bool delta_disk = false;
           
            if (mode == (int)FsRecoverMode.HYPERV_RM_LANFREE)
            {
                if(!DoLanFreeRecovery())
                {
                    HVBLog.WriteLine(String.Format("copy data failed when do lan free recovery."));
                    //delete the storage path
                    string vm_store_path = getStoragePath();
                    // A failed lan-free copy removes the whole restore folder with a recursive
                    // delete, and any exception from that delete propagates.
                    Directory.Delete(vm_store_path, true);
                    return false;
                }
            }
            else
            {
                // Other modes expect the disks already in the restore folder and only read the
                // config, with a true flag. An earlier GetRecoverFile call may already have loaded
                // it.
                if ( m_vmInfo == null)
                {
                    m_vmInfo = VMConfiger.GetRestoreVMConfig(m_restoreDir, true);
                    //get full disk config from m_restoreDir
                    VMConfiger.GetFullPointDisks(m_restoreDir, ref m_vmInfo);
                }
            }
                
            // The VM is described with the new name and the original ID. CreateVM replaces the
            // uuid with the one actually created.
            m_vmInfo.name = m_newName;
            // 显性指定SetUUID
            m_vmInfo.uuid = m_vmID;

            HVBLog.WriteLine(String.Format("Download VHD Files Success."));
            // Cancellation is checked once, after the data stage and before any disk merge or VM
            // creation.
            if (m_bCanceled)
            {
                HVBLog.WriteLine(String.Format("Cancel To Download VHD Files."));
                DeleteStorageDirForce();
                return false;
            }

            // MergeAVHDFiles returns true whenever no merge fails, including when there was no
            // .avhd tail to merge. In that case the .avhd entries are dropped and the VM is built
            // on the merged base disks. After a failed merge, the VM is created on the unmerged
            // chain and ProcessAVHDFiles handles the .avhd tails afterwards.
            delta_disk = MergeAVHDFiles();
            if (delta_disk)
            {
                 RemoveAvhdAndSetVhdTail();
            }
            if (!CreateVM())
            {
                HVBLog.WriteLine(String.Format("CreateVM failed."));
                DeleteStorageDirForce();
                return false;
            }

            if(!delta_disk)
            {
                ProcessAVHDFiles();
            }
            // Records the original ID against the uuid of the VM just created.
            MapVMID(m_vmID, m_vmInfo.uuid);
            HVBLog.WriteLine(String.Format("CreateVM Success."));
            return true;
        }
        private string GetMapVMID(string orgVMID)
        {
            // With no map file or no matching entry, the original ID is kept. IDs are compared as
            // Guids, so case and brace format do not matter, and the result is returned in Guid's
            // default lowercase hyphenated form. A malformed ID attribute makes Guid.Parse throw.
            string mapfile = VirtualMachine.execu_path + @"VMMap.xml";
            if (!File.Exists(mapfile))
            {
                return orgVMID; //没有映射文件，还原时，使用原VMID
            }
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(mapfile);
            System.Xml.XmlNodeList xmlLst = doc.SelectSingleNode("VMMap").ChildNodes;
            foreach (System.Xml.XmlElement xmlLstSon in xmlLst)
            {
                if (Guid.Parse(xmlLstSon.GetAttribute("OrgID")) == Guid.Parse(orgVMID))
                {
                    return Guid.Parse(xmlLstSon.GetAttribute("NewID")).ToString();
                }
            }
            return orgVMID;//没有找到映射,故还原时，使用原VMID
        }

        private void MapVMID(string orgVMID, string newVMID)
        {
            // A missing map file is first created with an empty VMMap root, then loaded and
            // changed like any other.
            string mapfile = VirtualMachine.execu_path + @"VMMap.xml";
            if (!File.Exists(mapfile))
            {
                System.Xml.XmlDocument xm = new System.Xml.XmlDocument();
                xm.AppendChild(xm.CreateXmlDeclaration("1.0", "UTF-8", null));
                xm.AppendChild(xm.CreateElement("VMMap"));
                xm.Save(mapfile);
            }
            bool flag = false;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(mapfile);
            System.Xml.XmlNodeList xmlLst = doc.SelectSingleNode("VMMap").ChildNodes;
            // The loop does not stop at a match, so every entry with the same OrgID gets the new
            // ID. A new VM element is added only when none matched, and the whole file is then
            // saved back.
            foreach (System.Xml.XmlElement xmlLstSon in xmlLst)
            {
                if (Guid.Parse(xmlLstSon.GetAttribute("OrgID")) == Guid.Parse(orgVMID))
                {
                    flag = true;
                    xmlLstSon.SetAttribute("NewID", newVMID);

                }
            }
            if (!flag)
            {
                System.Xml.XmlElement vm_element = doc.CreateElement("VM");
                vm_element.SetAttribute("OrgID", orgVMID);
                vm_element.SetAttribute("NewID", newVMID);
                doc.SelectSingleNode("VMMap").AppendChild(vm_element);
            }
            doc.Save(mapfile);
        }

        public bool CopyDisksData()
        {
            bool bRet = true;
            // Copies are queued in m_FileCopy and then run together by DoDownload. RemoveAll
            // clears anything queued by an earlier call.
            Directory.CreateDirectory(m_restoreDir + @"\Virtual Hard Disks\");

            m_FileCopy.RemoveAll();
            for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
            {
                string file_name = Path.GetFileName(m_vmInfo.disksInfo[i].path);
                // Sources use the space-to-underscore names of the backup files, the same rule as
                // GetRecoverFile. Destinations keep the original names under "Virtual Hard Disks".
                string srcFile = m_backupDir + @"/" + file_name;
                string dstFile = m_restoreDir + @"\Virtual Hard Disks\" + file_name;

                Directory.CreateDirectory(m_restoreDir + @"\Virtual Hard Disks\");
                CopyParam copyParam = new CopyParam();
                copyParam.SrcFile = srcFile.Replace(' ', '_');
                copyParam.DstFile = dstFile;
                copyParam.Size = m_vmInfo.disksInfo[i].size;

                m_FileCopy.AddToCopy(copyParam);
                // The disk entry is pointed at its restored copy, so later steps such as merging
                // and VM creation use the files in the restore folder.
                m_vmInfo.disksInfo[i].path = dstFile;
            }

            if (m_fullBackupDir != "")
            {
                for (int i = 0; i < m_fullvmInfo.disksInfo.Count; i++)
                {
                    string file_name = Path.GetFileName(m_fullvmInfo.disksInfo[i].path);
                    string srcFile = m_fullBackupDir + @"/" + file_name;
                    string dstFile = m_restoreDir + @"\Virtual Hard Disks\" + file_name;

                    Directory.CreateDirectory(m_restoreDir + @"\Virtual Hard Disks\");
                    CopyParam copyParam = new CopyParam();
                    copyParam.SrcFile = srcFile.Replace(' ', '_');
                    copyParam.DstFile = dstFile;
                    copyParam.Size = m_fullvmInfo.disksInfo[i].size;
                    m_FileCopy.AddToCopy(copyParam);
                    m_fullvmInfo.disksInfo[i].path = dstFile;
                }
            }
            bRet = m_FileCopy.DoDownload();
            // After a cancel or a failed download, the restored copies of the m_vmInfo disks are
            // deleted. Their paths were already rewritten, so the file name comes from the
            // destination path.
            if (m_bCanceled || !bRet)
            {
                for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
                {
                    string fileName = Path.GetFileName(m_vmInfo.disksInfo[i].path);
                    string file = m_restoreDir + @"\Virtual Hard Disks\" + fileName;
                    if (File.Exists(file))
                        File.Delete(file);
                }
            }

            return bRet;
        }

        public static bool DeleteDir(DirectoryInfo dir_info)
        {
            try
            {
                // DirectoryInfo.Delete with no argument removes only an empty folder, so callers
                // empty it first. A folder that is already gone counts as success, and exception
                // types not caught here propagate.
                dir_info.Delete();
            }
            catch (UnauthorizedAccessException ue)
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] contain a  read only file,can't delete", dir_info.FullName));
                return false;
            }
            catch (DirectoryNotFoundException de)
            {
                HVBLog.WriteLine(String.Format("the dir[{0}]is not found", dir_info.FullName));
                return true;
            }
            catch (IOException ioe)
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] delete get io excption[{1}]", dir_info.FullName, ioe.ToString()));
                return false;
            }
            catch (System.Security.SecurityException se)
            {
                HVBLog.WriteLine(String.Format("the dir[{0}] delete permision is not enough[{1}]", dir_info.FullName, se.ToString()));
                return false;
            }
            return true;
        }

        public static bool DeleteFile(FileInfo file_info)
        {
            try
            {
                // FileInfo.Delete does not throw for a file that does not exist, so that case
                // returns true. Each listed failure is logged and returns false.
                file_info.Delete();
            }
            catch (ArgumentException ae)
            {
                HVBLog.WriteLine(String.Format("file[{0}] is not valid path", file_info.FullName));
                return false;
            }
            catch (DirectoryNotFoundException de)
            {
                HVBLog.WriteLine(String.Format("file[{0}] parent dir is not found", file_info.FullName));
                return false;
            }
            catch (IOException ie)
            {
                HVBLog.WriteLine(String.Format("file[{0}] is in use", file_info.FullName));
                return false;
            }
            catch (NotSupportedException ne)
            {
                HVBLog.WriteLine(String.Format("file[{0}] path  is invalid", file_info.FullName));
                return false;
            }
            catch (UnauthorizedAccessException uae)
            {
                HVBLog.WriteLine(String.Format("file[{0}] permision not enough or it's a dir", file_info.FullName));
                return false;
            }
            return true;
        }
        public bool DeleteDirRecycle(string delete_dir_path)
        {
            // Deletes depth first: the files in this folder, then each subfolder recursively, then
            // the now-empty folder. It stops at the first failure and leaves the rest in place,
            // and a missing path counts as success.
            if (!Directory.Exists(delete_dir_path))
                return true;
            DirectoryInfo parent_dir = new DirectoryInfo(delete_dir_path);
            FileInfo[] files = parent_dir.GetFiles();
            for (int i = 0; i < files.Length; i++)
            {
                if (!DeleteFile(files[i]))
                {
                    HVBLog.WriteLine(String.Format("delete file[{0}] failed", files[i].FullName));
                    return false;
                }
            }
           
            DirectoryInfo[] dirs = parent_dir.GetDirectories();
            for (int i = 0; i < dirs.Length; i++)
            {
                // delete recycle dir in subdir
                if (!DeleteDirRecycle(dirs[i].FullName))
                {
                    HVBLog.WriteLine(String.Format("delete dir[{0}] failed", dirs[i].FullName));
                    return false;
                }
            }

            //delete the cur parent path
            return DeleteDir(parent_dir);
        }

        public void DeleteStorageDirForce()
        {
            //把目录强制删除，2003基础环境有.TMP文件被占用，导致无法删除，所以重试删除
            // In mount mode the restore folder is the backup point itself; only the store folder
            // made for the new VM goes.
            string vm_store_path = (int)FsRecoverMode.HYPERV_RM_MNT != m_mode ? getStoragePath() : m_storeDir;
            // The recursive delete is tried first. If it throws an IOException, the per-item walk
            // repeats the work and logs the item that fails. That failure is only logged; other
            // exception types propagate.
            try
            {
                Directory.Delete(vm_store_path, true);
            }
            catch (IOException ioe)
            {
                 HVBLog.WriteLine(String.Format("exception[{0}]", ioe.ToString()));   
                 if (!DeleteDirRecycle(vm_store_path))
                 {
                     HVBLog.WriteLine(String.Format("delete dir[{0}] recycle failed", vm_store_path));
                 }
                 
            }   
        }

        public bool CreateVM()
        {
            bool vmCreated = true;
            
            // The VM's files are placed in the restore folder, or in mount mode in the store
            // folder made by SetRestoreInfo.
            if ((int)FsRecoverMode.HYPERV_RM_MNT != m_mode)
                m_vmInfo.uuid = VMManager.GetInstance().CreateVM(m_vmInfo, m_restoreDir, ref vmCreated);
            else
                m_vmInfo.uuid = VMManager.GetInstance().CreateVM(m_vmInfo, m_storeDir, ref vmCreated);

            // VMManager reports failure through the ref flag. If a uuid was still returned, the
            // partly created system is destroyed using the upper-cased ID.
            if (!vmCreated)
            {
                if (m_vmInfo.uuid != null)
                    VMManager.GetInstance().DestroyVirtualSystem(m_vmInfo.uuid.ToUpper());
            }

            return vmCreated;
        }

        public static string GetDiskNameFromPath(string in_string, string[] condition_arg)
        {
            // Splits on any of the given separators, drops empty pieces and returns the last one.
            // For example, "E:\x\1-000002.vhd" split on "\" gives "1-000002.vhd". A string made
            // only of separators leaves no pieces, and indexing at -1 throws.
            string[] parts = in_string.Split(condition_arg, StringSplitOptions.RemoveEmptyEntries);
            int last_index = parts.Length - 1;
            return parts[last_index];
        }


        public static string GetDiskPathByPartDiskName(string part_disk_name, List<DiskInfo> disk_select_info)
        {
            //<disk path="E:\0cbce506-462c-4ded-9a6e-4ff7be22415a\1-000002.vhd"/>
            string disk_path = "";
            // Matches the bare name plus ".vhd" or ".vhdx" with case-sensitive equality. The first
            // match wins, and "" is returned when nothing matches.
            string vhd_name = part_disk_name + ".vhd";
            string vhdx_name = part_disk_name + ".vhdx";
            foreach (DiskInfo part_disk in disk_select_info)
            {
                if (part_disk.name.Equals(vhdx_name) || part_disk.name.Equals(vhd_name))
                {
                    disk_path = part_disk.path;
                    break;
                }
            }
            return disk_path;
        }

        public bool MergeVirtualHardDisk(string ChildPath, string ParentPath)
        {
            bool bRet = false;
            // Both files must exist before the WMI call. Otherwise the method returns false
            // without contacting the service.
            if (!File.Exists(ChildPath) || !File.Exists(ParentPath))
            {
                HVBLog.WriteLine(String.Format("the path[{0}][{1}] is not exist", ChildPath, ParentPath));
                return bRet;
            }
            // Msvm_ImageManagementService.MergeVirtualHardDisk merges SourcePath, the child, into
            // DestinationPath, its parent. Any return code other than Started or Completed leaves
            // the result false.
            ManagementObject imageService = CommonUtil.Utility.GetServiceObject(SystemService.GetInstance().GetManagementScope(), "Msvm_ImageManagementService");
            ManagementBaseObject inParams = imageService.GetMethodParameters("MergeVirtualHardDisk");
            inParams["SourcePath"] = ChildPath;
            inParams["DestinationPath"] = ParentPath;
            ManagementBaseObject outParams = imageService.InvokeMethod("MergeVirtualHardDisk", inParams, null);
            // An asynchronous Started result is a success once the job finishes; an immediate
            // Completed return is one at once.
            if ((uint)outParams["ReturnValue"] == ReturnCode.Started)
            {
                if (CommonUtil.Utility.JobCompleted(outParams, SystemService.GetInstance().GetManagementScope()))
                {
                    HVBLog.WriteLine(String.Format("MergeVirtualHardDisk[{0}][{1}] succeeded.", ChildPath, ParentPath));
                    bRet = true;
                }
                else
                {
                    HVBLog.WriteLine(String.Format("MergeVirtualHardDisk[{0}][{1}] failed.", ChildPath, ParentPath));
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed)
            {
                HVBLog.WriteLine(String.Format("MergeVirtualHardDisk[{0}][{1}] succeeded.", ChildPath, ParentPath));
                bRet = true;
            }
            // The WMI objects are disposed on every path that reaches the call.
            outParams.Dispose();
            inParams.Dispose();
            imageService.Dispose();
            return bRet;
        }

        private bool MergeDiskByPath(List<disk_path_parent_pair> out_disk_pair_list)
        {
            // Pairs are merged in list order, and the first failure stops the method. With the
            // child-first order from GetdiskParentPath, (c,b) then (b,a) folds c into b and then b
            // into a. An empty list returns true.
            for (int i = 0; i < out_disk_pair_list.Count; i++)
            {
                if (!MergeVirtualHardDisk(out_disk_pair_list[i].child_disk_path, out_disk_pair_list[i].parent_disk_path))
                {
                    HVBLog.WriteLine(String.Format("merge disk[{0}][{1}] failed", out_disk_pair_list[i].child_disk_path, out_disk_pair_list[i].parent_disk_path));
                    return false;
                }
            }
            return true;
        }

        private bool GetdiskParentPath(string disk_path, ref List<disk_path_parent_pair> out_disk_pair_list)
        {
            ManagementScope scope = SystemService.GetInstance().GetManagementScope();
            // Builds the chain from the given disk up to its base as child/parent pairs in
            // child-first order. The base reports no parent, so the walk returns false there
            // without a pair for it. For example, c.avhd to b.avhd to a.vhd gives (c,b), (b,a).
            out_disk_pair_list.Clear();
            // The size outputs of GetHardDiskParent are not used here. Only the parent path drives
            // the walk.
            string parent_path = "";
            long max_size = 0;
            long file_size = 0;
            // A failed first lookup returns with the list left empty, since it was cleared above.
            if (!VMDiskService.GetHardDiskParent(scope, disk_path, out parent_path, out max_size, out file_size))
            {
                HVBLog.WriteLine(String.Format("get path[{0}] parent path[{1}] failed", disk_path, parent_path));
                return false;
            }
            HVBLog.WriteLine(String.Format("get path[{0}] parent path[{1}]", disk_path, parent_path));
            disk_path_parent_pair first_pair;
            first_pair.child_disk_path = disk_path;
            first_pair.parent_disk_path = parent_path;
            out_disk_pair_list.Add(first_pair);
            // Each step treats the previous parent as the next child, and the walk ends when a
            // lookup gives an empty parent.
            while (!String.IsNullOrEmpty(parent_path))
            {
                disk_path = parent_path;
                parent_path = "";
                if (!VMDiskService.GetHardDiskParent(scope, disk_path, out parent_path, out max_size, out file_size))
                {
                    HVBLog.WriteLine(String.Format("get path[{0}] failed", disk_path, parent_path));
                    return false;
                }
                HVBLog.WriteLine(String.Format("get path[{0}] parent path[{1}]", disk_path, parent_path));
                disk_path_parent_pair pair;
                pair.child_disk_path = disk_path;
                pair.parent_disk_path = parent_path;
                out_disk_pair_list.Add(pair);
            }
            return true;
        }

        public bool IsDiffDiskInFullPoint(string select_disk_info)
        {
            for (int i = 0; i < m_vmInfo.fulldisksInfo.Count; i++)
            {
                // Exact, case-sensitive path equality against the full-point disk list.
                if (m_vmInfo.fulldisksInfo[i].path == select_disk_info)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsDiffDiskInFullPoint(List<disk_path_parent_pair> select_disk_list)
        {
            for (int i = 0; i < select_disk_list.Count; i++)
            {
                string parent_path = select_disk_list[i].parent_disk_path;
                // Only parents whose path contains ".avhd" are tested. A base .vhd shared with the
                // full point does not count, and ".avhdx" paths also match the substring.
                if (parent_path.IndexOf(".avhd") != -1)
                {
                    if (IsDiffDiskInFullPoint(parent_path))
                    {
                        HVBLog.WriteLine(String.Format("the disk[{0}] is exist in full disk list", parent_path));
                        return true;
                    }
                }
            }
            return false;
        }

        public bool NeedMergeFullDiskList()
        {
            // Returns false when there are no full-point disks. It also returns false when any
            // incremental .avhd tail's chain passes through a differencing disk listed in the full
            // point, since that disk is then merged as part of the incremental chain. Otherwise it
            // returns true.
            if (m_vmInfo.fulldisksInfo.Count <= 0)
                return false;
            for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
            {
                if (m_vmInfo.disksInfo[i].tail && m_vmInfo.disksInfo[i].path.IndexOf(".avhd") != -1)
                {
                    string child_path = m_vmInfo.disksInfo[i].path;
                    List<disk_path_parent_pair> disk_pair_list = new List<disk_path_parent_pair>();
                    // A failed walk still leaves whatever pairs it gathered, and those are
                    // checked.
                    GetdiskParentPath(child_path, ref disk_pair_list);
                    if (IsDiffDiskInFullPoint(disk_pair_list))
                    {
                        HVBLog.WriteLine(String.Format("Failed to merge disk chain, child disk path[{0}]", child_path));
                        return false;
                    }
                }
            }
            return true;
        }

        public bool MergeAVHDFiles()
        {
            bool need_merge_full = NeedMergeFullDiskList();
            if (need_merge_full)
            {
                // Full-point tail chains are merged before the incremental ones, and only when
                // NeedMergeFullDiskList allowed it.
                for (int i = 0; i < m_vmInfo.fulldisksInfo.Count; i++)
                {
                    if (m_vmInfo.fulldisksInfo[i].path.IndexOf(".avhd") != -1 && m_vmInfo.fulldisksInfo[i].tail)
                    {
                        string child_path = m_vmInfo.fulldisksInfo[i].path;
                        List<disk_path_parent_pair> disk_pair_list = new List<disk_path_parent_pair>();
                        GetdiskParentPath(child_path, ref disk_pair_list);
                        if (!MergeDiskByPath(disk_pair_list))
                        {
                            HVBLog.WriteLine(String.Format("Failed to merge disk chain, child disk path[{0}]", child_path));
                            return false;
                        }
                    }
                }
            }
            for (int i = 0; i < m_vmInfo.disksInfo.Count; i++)
            {
                if (m_vmInfo.disksInfo[i].tail && m_vmInfo.disksInfo[i].path.IndexOf(".avhd") != -1)
                {
                    string child_path = m_vmInfo.disksInfo[i].path;
                    List<disk_path_parent_pair> disk_pair_list = new List<disk_path_parent_pair>();
                    GetdiskParentPath(child_path, ref disk_pair_list);
                    // The walk's false result at the base is ignored; every pair it gave is merged.
                    if (!MergeDiskByPath(disk_pair_list))
                    {
                        HVBLog.WriteLine(String.Format("Failed to merge disk chain, child disk path[{0}]", child_path));
                        return false;
                    }
                }
            }
            return true;
        }

        public void RemoveAvhdAndSetVhdTail()
        {
            // The index advances only when nothing was removed, because removal shifts the next
            // item into slot i. For example, [a.avhd, b.avhd, c.vhd] keeps i at 0 twice and then
            // keeps c.vhd.
            int i = 0;
            while (i < m_vmInfo.disksInfo.Count)
            {
                if (m_vmInfo.disksInfo[i].path.IndexOf(".avhd") != -1 && m_vmInfo.disksInfo.Remove(m_vmInfo.disksInfo[i]))
                    continue;
                i++;
            }
            // After merging, the base disks hold the data, so each remaining non-.avhd disk is
            // marked as a tail for VM creation.
            for (int j = 0; j < m_vmInfo.disksInfo.Count; j++)
            {
                if (m_vmInfo.disksInfo[j].path.IndexOf(".avhd") == -1)
                {
                    m_vmInfo.disksInfo[j].tail = true;
                }
            }
        }

        public void ProcessAVHDFiles()
        {
            foreach (DiskInfo disk in m_vmInfo.disksInfo)
            {
                // The check is the plain "avhd" substring. The first tail differencing disk found
                // causes one snapshot to be taken and the snapshot call with an empty name, and
                // then the loop ends. A failed InitService is only logged, and both calls still
                // run.
                if (disk.tail && disk.path.IndexOf("avhd") != -1)
                {
                    VirtualMachine vm = new VirtualMachine(m_vmInfo.uuid);
                    if (!vm.InitService())
                    {
                        HVBLog.WriteLine(String.Format("init virtualMachine entry failed"));
                    }
                    vm.TaskSnapshot();
                    vm.RemoveVirtualSystemSnapshot("");
                    break;
                }
            }
        }
    }
}
