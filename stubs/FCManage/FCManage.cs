// Stand-in for the FC SAN device library (HVBackup.FCManage): a plain SAN read from FcSan.xml
// beside the executable (format in the README) in place of the host bus adapter and its LUNs. A
// mount ties a LUN to a folder that already exists; nothing is attached to the machine.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HyperVBackup;

namespace HVBackup
{
    public static unsafe class FCManage
    {
        private static readonly object s_lock = new object();

        private static string SanFile
        {
            get { return AppDomain.CurrentDomain.BaseDirectory + "FcSan.xml"; }
        }

        private static string Normalize(string dir)
        {
            return Path.GetFullPath(dir).TrimEnd('\\', '/');
        }

        private static XElement FindLun(XElement san, string target, int lun)
        {
            return san.Elements("target").Where(t => (string)t.Attribute("name") == target)
                .Elements("lun").FirstOrDefault(l => (int)l.Attribute("number") == lun);
        }

        private static bool IsMountedAt(XElement lun, string mount_dir)
        {
            return lun != null && string.Equals((string)lun.Attribute("mounted"), Normalize(mount_dir), StringComparison.OrdinalIgnoreCase);
        }

        public static int FCGetavailableTarget(ref AdapterInfo adapter)
        {
            if (!File.Exists(SanFile))
                return (int)FcActionErrorCode.FC_AGENT_GET_ADAPTER_FAILED;
            XElement san = XDocument.Load(SanFile).Root;
            fixed (byte* wwn = adapter.node_wwn, name = adapter.adapter_name)
            {
                CommonUtil2.strtobytes((char*)wwn, 256, (string)san.Attribute("wwn"));
                CommonUtil2.strtobytes((char*)name, 256, (string)san.Attribute("adapter"));
            }
            return (int)FcActionErrorCode.FC_ACTION_OK;
        }

        /// <summary>
        /// Ties the LUN to mount_dir; need_format empties the folder first, as formatting the LUN
        /// would.
        /// </summary>
        public static int FCMountLunToAgent(string itd, string target, string mount_dir, int lun, bool need_format, ref MountRet mount_ret, bool no_disk)
        {
            lock (s_lock)
            {
                XDocument doc = File.Exists(SanFile) ? XDocument.Load(SanFile) : null;
                XElement found = doc == null ? null : FindLun(doc.Root, target, lun);
                if (found == null)
                    return (int)FcActionErrorCode.FC_GET_LUN_DEVICE_NUMBER_FAILED;
                if (need_format)
                {
                    foreach (string file in Directory.GetFiles(mount_dir))
                        File.Delete(file);
                    foreach (string dir in Directory.GetDirectories(mount_dir))
                        Directory.Delete(dir, true);
                }
                found.SetAttributeValue("mounted", Normalize(mount_dir));
                doc.Save(SanFile);
                fixed (byte* real = mount_ret.real_mount_dir, device = mount_ret.device_name)
                {
                    CommonUtil2.strtobytes((char*)real, 256, mount_dir);
                    CommonUtil2.strtobytes((char*)device, 256, target + ":" + lun);
                }
                return (int)FcActionErrorCode.FC_ACTION_OK;
            }
        }

        public static int FCIsLunMOunted(string itd, string target, string mount_dir, int lun, ref string lun_mount_path)
        {
            lock (s_lock)
            {
                XElement found = File.Exists(SanFile) ? FindLun(XDocument.Load(SanFile).Root, target, lun) : null;
                if (!IsMountedAt(found, mount_dir))
                    return (int)FcActionErrorCode.FC_LUN_IS_NOT_MOUNTED;
                lun_mount_path = (string)found.Attribute("mounted");
                return (int)FcActionErrorCode.FC_ACTION_OK;
            }
        }

        public static int FCUmountFromAgent(string itd, string target, string mount_dir, int lun)
        {
            lock (s_lock)
            {
                XDocument doc = File.Exists(SanFile) ? XDocument.Load(SanFile) : null;
                XElement found = doc == null ? null : FindLun(doc.Root, target, lun);
                if (!IsMountedAt(found, mount_dir))
                    return (int)FcActionErrorCode.FC_LUN_IS_NOT_MOUNTED;
                found.SetAttributeValue("mounted", null);
                doc.Save(SanFile);
                return (int)FcActionErrorCode.FC_ACTION_OK;
            }
        }

        /// <summary>
        /// The free bytes of the file system that holds dir, or -1 when none is found.
        /// </summary>
        public static long FCGetDiskFreeSizeByDir(string dir)
        {
            try
            {
                string full = Path.GetFullPath(dir);
                DriveInfo drive = DriveInfo.GetDrives().Where(d => full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.Name.Length).FirstOrDefault();
                return drive == null ? -1 : drive.AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
