/*
 * Holds host settings behind one lazily created instance: the restore directory on the fixed drive
 * with the most free space, and the local address that GetConnectInfo pairs with port 9000. The
 * address comes from HVBackupConfig.xml in the application folder. When that file is absent, the
 * host's first resolved address is written into it and used. LanFreeDiskInfo is a plain record of
 * a disk's index, path, free size and serial number.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Management;

namespace HyperVBackup
{
    internal class LanFreeDiskInfo
    {
        public int disk_index;

        public string disk_path;

        public long free_size;

        public string serialnumber;
    }

    /// <summary>
    /// Fix serveral setting here.
    /// </summary>
    class HVBConfig
    {
        /// <summary>
        /// Private, so instances come only from GetInstance.
        /// </summary>
        private HVBConfig()
        {
        }

        public string GetRestoreDir()
        {
            long freeDiskSize = 0;
            string restore_path = @"C:\";
            DriveInfo[] Drives = DriveInfo.GetDrives();
            // Non-fixed drives are skipped, and a drive whose free space can't be read throws into
            // the catch and is skipped too. When no fixed drive has more than zero free bytes, the
            // result stays "C:\Hyper_V".
            foreach (var disk in Drives)
            {
                try
                {
                    HVBLog.WriteLine(string.Format("recover disk: {0}", disk.Name));
                    if (disk.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }
                    // The strict comparison keeps the earlier drive on a tie. Example: with 10 GB
                    // free on C:\ and 50 GB on D:\, the result is "D:\Hyper_V", since drive names
                    // end in a backslash.
                    if (freeDiskSize < disk.TotalFreeSpace)
                    {
                        restore_path = disk.Name;
                        freeDiskSize = disk.TotalFreeSpace;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return restore_path + @"Hyper_V";
        }

        /// <summary>
        /// Reads the address from the config file, or seeds the file on first use. Once the file
        /// exists, its stored value is returned as is.
        /// </summary>
        public string GetLocalIp()
        {
            string ip = "";
            XmlDocument doc = null;
            string BaseLocation = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string filelocation = BaseLocation + "HVBackupConfig.xml";
            if (!File.Exists(filelocation))
            {
                doc = new XmlDocument();
                XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(xmldecl);

                string hostName = Dns.GetHostName();
                IPHostEntry ipEntry = Dns.GetHostByName(hostName);
                // Takes the first address the host name resolves to.
                IPAddress ipAddr = ipEntry.AddressList[0];
                ip = ipAddr.ToString();

                XmlElement root = doc.CreateElement("config");
                doc.AppendChild(root);
                XmlElement eip = doc.CreateElement("ipaddress");
                eip.InnerText = ip;
                root.AppendChild(eip);
                doc.Save(filelocation);
                return ip;
            }
            else
            {
                doc = new XmlDocument();
                // A null XmlResolver stops the loader from fetching external entities or DTDs the
                // file refers to.
                doc.XmlResolver = null;
                doc.Load(filelocation);
                // Uses the first ipaddress child of config, and returns an empty string if there
                // is none. A missing config element makes SelectSingleNode return null, and the
                // ChildNodes access then throws.
                XmlNodeList root = doc.SelectSingleNode("config").ChildNodes;
                foreach (XmlNode server in root)
                {
                    if (server.Name == "ipaddress")
                    {
                        ip = server.InnerText;
                        break;
                    }
                }
                return ip;
            }
        }


        /// <summary>
        /// Get Instace
        /// </summary>
        /// <returns>return HVBConfig instace object</returns>
        public static HVBConfig GetInstance()
        {
            // Created on the first call and reused afterwards.
            if (m_instance == null)
            {
                m_instance = new HVBConfig();
            }
            return m_instance;
        }

        public IPEndPoint GetConnectInfo()
        {
            string ip_address = GetLocalIp();
            // IPAddress.Parse throws FormatException for an empty or malformed value, for example
            // when the config file has no ipaddress element.
            IPAddress ip = IPAddress.Parse(ip_address);
            IPEndPoint ipe = new IPEndPoint(ip, 9000);
            HVBLog.WriteLine(string.Format("IP: {0}, Port: {1}", ip_address, 9000));
            return ipe;
        }
    

        private static HVBConfig m_instance = null;
    }
}
