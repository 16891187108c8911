using System;
using System.Collections.Generic;

namespace HyperVBackup
{
    /// <summary>
    /// Holds the backups of one task, as RecoverManager holds its restores. Each VMBackup runs on
    /// its own thread, started when it is added; the queries answer for the task as a whole.
    /// </summary>
    class BackManager
    {
        public static BackManager CreateInstance(Guid taskGuid)
        {
            return new BackManager();
        }

        List<VMBackup> m_task = new List<VMBackup>();
        bool m_bCanceled;

        /// <summary>
        /// mode 1 is the lan-free copy into backupDir, mode 0 the network backup that the peer
        /// pulls with GET_FILES and GET_DATA.
        /// </summary>
        public FsAckCode AddBackupTask(string vmID, string backupDir, int mode, string link_file, int link_length, string target_wwn, int lun_number, int compress_mode)
        {
            VMBackup vmBackup = new VMBackup(vmID);
            m_task.Add(vmBackup);
            return vmBackup.InitBackup(backupDir, mode, link_file, link_length, target_wwn, lun_number, compress_mode);
        }

        public bool IsVMExist()
        {
            foreach (VMBackup it in m_task)
            {
                if (!it.IsVMExist())
                    return false;
            }
            return true;
        }

        public long GetTotalSize()
        {
            long size = 0;
            foreach (VMBackup it in m_task)
            {
                size += it.GetTotalSize();
            }
            return size;
        }

        public long GetCompletedSize()
        {
            long size = 0;
            foreach (VMBackup it in m_task)
            {
                size += it.GetCompletedSize();
            }
            return size;
        }

        /// <summary>
        /// Cancellation overrides every other status; otherwise the first backup that has not
        /// finished gives the task's status.
        /// </summary>
        public FsTaskStatus GetStatus()
        {
            if (m_bCanceled)
                return FsTaskStatus.FS_TS_CANCELED;
            foreach (VMBackup it in m_task)
            {
                if (it.GetVmStatus() != FsTaskStatus.FS_TS_FINISH)
                    return it.GetVmStatus();
            }
            return FsTaskStatus.FS_TS_FINISH;
        }

        public void SetStatus(FsTaskStatus emStatus)
        {
            if (emStatus == FsTaskStatus.FS_TS_CANCELED)
            {
                foreach (VMBackup it in m_task)
                {
                    it.Cancel();
                }
                m_bCanceled = true;
            }
        }

        public int GetErrorCode()
        {
            foreach (VMBackup it in m_task)
            {
                if (it.GetErrorCode() != 0)
                    return it.GetErrorCode();
            }
            return 0;
        }

        public string Getserialnumber()
        {
            foreach (VMBackup it in m_task)
            {
                return it.Getserialnumber();
            }
            return null;
        }

        public string GetVmSnapshotCreateTime()
        {
            foreach (VMBackup it in m_task)
            {
                return it.GetVmSnapshotCreateTime();
            }
            return "";
        }

        /// <summary>
        /// The next disk file name of the task, one per call across its backups, then null.
        /// </summary>
        public string GetVmFiles()
        {
            foreach (VMBackup it in m_task)
            {
                string file = it.GetVmFiles();
                if (file != null)
                    return file;
            }
            return null;
        }

        public string GetVmFile(string file)
        {
            foreach (VMBackup it in m_task)
            {
                string path = it.GetVmFile(file);
                if (path != null)
                    return path;
            }
            return null;
        }

        public string GetVmUUID()
        {
            foreach (VMBackup it in m_task)
            {
                return it.GetVmUUID();
            }
            return null;
        }
    }
}
