/*
 * Queues one VMRecover per AddRecover call, then restores them in order on a worker thread started
 * by StartRecoveryTask. RealStartRecovery moves the status from PREPARING_DATA to TRANS_DATA and
 * then to FINISH, or to ERROR on the first failed VM. The worker publishes the running queue
 * position in m_iIndex, with -1 when idle. GetCompletedSize and SetStatus read that field from
 * other threads to report progress or to cancel the running VM. A cancel flag overrides whatever
 * status the worker later sets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace HyperVBackup
{
    class RecoverManager
    {
        public RecoverManager(Guid taskGuid)
        {
            m_task = new List<VMRecover>();
            m_taskGuid = taskGuid;
            m_bCanceled = false;
            mode = 0;
            m_status = FsTaskStatus.FS_TS_PREPARING_DATA;
        }

        public static RecoverManager CreateInstance(Guid taskGuid)
        {
            return new RecoverManager(taskGuid);
        }

        Guid m_taskGuid;
        List<VMRecover> m_task = null;
        /// <summary>
        /// -1 means no restore is running; otherwise it is the queue position the worker is
        /// restoring.
        /// </summary>
        int m_iIndex = -1;
        /// <summary>
        /// Cached by the first call to GetTotalSize that produces a nonzero sum; while the sum is 0
        /// it is recomputed on every call.
        /// </summary>
        long m_llTotalSize = 0;
        long m_llCompletedSize = 0;
        FsTaskStatus m_status;
        bool m_bCanceled;
        /// <summary>
        /// Compared with FsRecoverMode values; each AddRecover call sets it, and StartRecoveryTask
        /// overwrites it again.
        /// </summary>
        int mode;
        string m_lanfree_target_wwn;
        int m_lanfree_lun_number;
        /// <summary>
        /// Each call queues one VM but overwrites the shared mode and lan-free target fields, so
        /// the last call's values apply to the whole queue. It always returns true.
        /// </summary>
        public Boolean AddRecover(string vmID, string newName, string backupDir, string restoreDir, string lanfree_target_wwn, int lanfree_lun_number, int compress_mode, int cover = 0, int recover_mode = 0, string store_dir = "", string fullBackupDir="")
        {
            VMRecover vmRecover = new VMRecover(vmID);
            mode = recover_mode;
            m_lanfree_target_wwn = lanfree_target_wwn;
            m_lanfree_lun_number = lanfree_lun_number;
            vmRecover.SetRestoreInfo(newName, backupDir, restoreDir, cover, mode, store_dir, fullBackupDir, compress_mode);
            m_task.Add(vmRecover);
            return true;
        }

        /// <summary>
        /// Returns the first queued VM's path, or null for an empty queue; the loop returns on its
        /// first pass.
        /// </summary>
        public string getStoragePath()
        {
            foreach(VMRecover vmrecover in m_task)
            {
                return vmrecover.getStoragePath();
            }
            return null;
        }

        /// <summary>
        /// Only the first queued VM is asked, and it fills filesize; an empty queue returns null
        /// with filesize untouched.
        /// </summary>
        public string GetRecoverFile(String filename, ref long filesize)
        {
            foreach (VMRecover vmrecover in m_task)
            {
                return vmrecover.GetRecoverFile(filename, ref filesize);
            }
            return null;
        }

        /// <summary>
        /// Example: VMs of 10 and 20 give 30, and later calls return 30 without asking the VMs
        /// again.
        /// </summary>
        public long GetTotalSize()
        {
            if (m_llTotalSize == 0)
            {
                foreach (VMRecover it in m_task)
                {
                    m_llTotalSize += it.GetTotalSize();
                }
            }
            return m_llTotalSize;
        }

        public long GetCompletedSize()
        {
            // While no restore is running (not started, finished, failed or canceled), the last
            // computed value is returned. Example: sizes 10 and 20, index 1 with 5 done gives 10 +
            // 5 = 15. The worker may reset the index meanwhile, so it is read once.
            int index = m_iIndex;
            if (index != -1)
            {
                m_llCompletedSize = 0;
                for (int i = 0; i < index; i++)
                {
                    m_llCompletedSize += m_task[i].GetTotalSize();
                }
                m_llCompletedSize += m_task[index].GetCompletedSize();
            }
            return m_llCompletedSize;
        }

        /// <summary>
        /// The flag takes priority, so a worker that sets FINISH or ERROR after a cancel still
        /// reports CANCELED.
        /// </summary>
        public FsTaskStatus GetStatus()
        {
            if (m_bCanceled)
                return FsTaskStatus.FS_TS_CANCELED;
            return m_status;
        }

        /// <summary>
        /// Only CANCELED has an effect, and m_status is left unchanged. The call stops the running
        /// VM, clears the index so progress freezes at its last value, and sets the flag that ends
        /// the worker loop.
        /// </summary>
        public void SetStatus(FsTaskStatus emStatus)
        {
            switch (emStatus)
            {
                case FsTaskStatus.FS_TS_CANCELED:
                    // Read once, because the worker may set the field to -1 between the check and
                    // the use.
                    int index = m_iIndex;
                    if (index != -1)
                    {
                        m_task[index].Cancel();
                        m_iIndex = -1;
                    }
                    m_bCanceled = true;
                    break;
                default:
                    break;
            }
        }

        public void RealStartRecovery()
        {
            int iLoop = 0;
            HVBLog.WriteLine(string.Format("Begin To Recovery."));
            m_status = FsTaskStatus.FS_TS_TRANS_DATA;
            if(mode == (int)FsRecoverMode.HYPERV_RM_LANFREE)
            {
                // Lan-free mode reads the first task, so an empty queue throws here; the mount path
                // is only logged.
                string backup_storage_path = m_task[0].GetBackupStoragePath();
                // Example: for "E:\store\vm1", split[0] is "E:", so the logged mount dir ends in
                // "mount_lanfree\E:".
                string[] split = backup_storage_path.Split('\\');
                HVBLog.WriteLine(string.Format("the lanfree task storage dir is {0}",backup_storage_path));
                string lanfree_basic_mount_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Hyper-V-Backup\\HVBackup\\mount_lanfree\\" +split[0];
                HVBLog.WriteLine(string.Format("the lanfree mount basic dir is {0}", lanfree_basic_mount_path));
            }

            // The loop checks the cancel flag only between VMs, so a VM that is running when
            // cancel arrives finishes or fails first.
            for (; iLoop < m_task.Count && (!m_bCanceled); ++iLoop)
            {
                // Published before StartRestore so SetStatus can cancel this VM and
                // GetCompletedSize can count it.
                m_iIndex = iLoop;
                VMRecover vmRecover = m_task[iLoop];
                HVBLog.WriteLine(string.Format("Recovery {0}...", vmRecover.m_vmID));
                if (!vmRecover.StartRestore(mode))
                {
                    m_status = FsTaskStatus.FS_TS_ERROR;
                    m_iIndex = -1;
                    HVBLog.WriteLine(string.Format("Recovery {0} failed.", vmRecover.m_vmID));
                    return;
                }
                HVBLog.WriteLine(string.Format("Recovery {0} Finish.", vmRecover.m_vmID));
            }
            // This line is also reached when cancel ended the loop; GetStatus still reports
            // CANCELED then.
            m_status = FsTaskStatus.FS_TS_FINISH;
            m_iIndex = -1;
            HVBLog.WriteLine(string.Format("End Recovery."));
        }

        /// <summary>
        /// Starts a foreground thread and returns true at once without waiting; that thread keeps
        /// the process alive until the queue is done.
        /// </summary>
        public bool StartRecoveryTask(int mode)
        {
            this.mode = mode;
            Thread thread = new Thread(RealStartRecovery);
            thread.Start();
            return true;
        }
    }

}
