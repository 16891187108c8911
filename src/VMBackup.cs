/*
 * Wraps a VirtualMachine created for one VM ID and forwards backup control and status queries to
 * it. InitBackup records the backup parameters, hands them to the VirtualMachine through
 * SetBackupInfo, then starts a new thread that runs VirtualMachine.InitBackup and returns at once.
 * While that thread works, callers poll status, snapshot time, total and completed size, error
 * code and serial number through the getters, all of which read the same VirtualMachine instance,
 * and Cancel forwards a stop request to it.
 */
using Microsoft.Win32;
using System.Management;
using CommonUtil;
using System.Threading;
using System.Security.Cryptography;

namespace HyperVBackup {
    class VMBackup {
        public string m_vmID;
        private VirtualMachine m_virtualMachine = null;
        private string m_backupDir;
        private int m_backuptype;
        private string m_target_wwn;
        private int m_lun_number;
        public bool bdoing;
        public VMBackup(string vmID) {
            m_vmID = vmID;
            m_backupDir = "";
            m_backuptype = 1;
            bdoing = false;
            // Created in the constructor so every member can call it without a null check; the
            // constructor does not check that the VM exists, which is what IsVMExist is for.
            m_virtualMachine = new VirtualMachine(m_vmID);
        }
        public bool IsVMExist() {
            return m_virtualMachine.IsVMExist();
        }
        public void RealStartBackup() {
            m_virtualMachine.InitBackup();
        }

        public FsAckCode InitBackup(string backupDir, int type, string link_file, int link_length, string target_wwn, int lun_number, int compress_mode) {
            m_backupDir = backupDir;
            m_backuptype = type;
            m_target_wwn = target_wwn;
            m_lun_number = lun_number;
            m_virtualMachine.SetBackupInfo(m_backupDir, m_backuptype, link_file, link_length, m_target_wwn, lun_number, compress_mode);

            // SetBackupInfo runs before the thread starts, so the parameters are in place when the
            // worker begins; FS_ACK_OK only means the thread was launched, not that the backup
            // worked.
            Thread real_thread = new Thread(new ThreadStart(RealStartBackup));
            real_thread.Start();

            return FsAckCode.FS_ACK_OK;
        }

        public string GetVmFiles() {
            return m_virtualMachine.GetVmFiles();
        }
        public string GetVmUUID() {
            return m_virtualMachine.GetVmUUID();
        }

        public FsTaskStatus GetVmStatus() {
            return m_virtualMachine.m_status;
        }
        public string GetVmSnapshotCreateTime() {
            return m_virtualMachine.m_snapcreatetime;
        }
        public string GetVmFile(string file) {
            return m_virtualMachine.GetVmFile(file);
        }

        public long GetTotalSize() {
            return m_virtualMachine.GetBackupFilesSize();
        }

        public int GetErrorCode() {
            return m_virtualMachine.GetErrorCode();
        }
        public long GetCompletedSize() {
            return m_virtualMachine.GetCompletedSize();
        }
        public string Getserialnumber() {
            return m_virtualMachine.m_serialnumber;
        }
        public void Cancel() {
            m_virtualMachine.Cancel();
        }

        public bool StartBackup() {
            return m_virtualMachine.StartBackup();
        }

    }

}
