/*
 * Converts a VM's configuration between VMInfo objects and XML files whose root vm element holds
 * name, uuid, mem_size, cpu_number, a disks_info list of disk elements (tail, size,
 * controller_type and address attributes, path as text) and a nics_info list of nic elements (mac,
 * staticmac, elementname, connection attributes). The three save methods write that same layout to
 * different places; the readers match child elements by name, so element order does not matter and
 * unknown elements are skipped. GetFullVMConfig reads back the per-UUID file that SaveVMConfige
 * writes under VirtualMachine.execu_path. The restore readers load vmconfig.xml and vmconfig2.xml
 * from a restore directory and rebuild each disk path from its file name so the disks point inside
 * that directory.
 */
using System;
using System.Management;
using System.Xml;
using CommonUtil;

namespace HyperVBackup {
    class VMConfiger {
        /// <summary>
        /// Reads the file at execu_path + vm_uuid + vm_config_name, the same path SaveVMConfige
        /// writes. bret is only assigned on a load failure, so the caller must set it to true
        /// beforehand; on that failure the returned VMInfo is empty. Errors after loading, such as
        /// a missing vm root or a non-numeric mem_size, throw instead of setting bret.
        /// </summary>
        public static VMInfo GetFullVMConfig(string savedDir, string restoreDir, string vm_uuid, ref bool bret) {
            VMInfo vmInfo = new VMInfo();
            string fullvmconfig_path = VirtualMachine.execu_path + vm_uuid + VirtualMachine.vm_config_name;

            XmlDocument xmlDoc = new XmlDocument();
            XmlNodeList xmlNL;
            try {
                xmlDoc.Load(fullvmconfig_path);
            }
            catch (Exception e) {
                HVBLog.WriteLine(String.Format("GetFullVMConfig failed,error:{0},path:{1}", e.ToString(), fullvmconfig_path));
                bret = false;
                return vmInfo;
            }

            // A scalar element that appears twice keeps its last value, while each disk and nic
            // entry is appended, so repeated disks_info blocks add up.
            xmlNL = xmlDoc.SelectSingleNode("vm").ChildNodes;
            foreach (XmlNode node in xmlNL) {
                if (node.Name == "name") {
                    vmInfo.name = node.InnerText;
                }
                else if (node.Name == "uuid") {
                    vmInfo.uuid = node.InnerText;
                }
                else if (node.Name == "mem_size") {
                    // int.Parse throws on a non-numeric or out-of-range value, so a mem_size above
                    // int.MaxValue cannot be read.
                    vmInfo.memSize = int.Parse(node.InnerText);
                }
                else if (node.Name == "cpu_number") {
                    vmInfo.cpuNum = int.Parse(node.InnerText);
                }
                else if (node.Name == "disks_info") {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes) {
                        DiskInfo diskInfo = new DiskInfo();
                        diskInfo.path = child.InnerText;
                        // Each child is cast to XmlElement, which holds for the disk and nic
                        // elements the save methods write; a non-element child such as an XML
                        // comment would throw InvalidCastException.
                        XmlElement xe_diskinfo = (XmlElement)child;
                        // bool.Parse ignores case, so it accepts the "True"/"False" text that
                        // bool.ToString produces in the save methods.
                        diskInfo.tail = bool.Parse(xe_diskinfo.GetAttribute("tail"));
                        diskInfo.size = long.Parse(xe_diskinfo.GetAttribute("size"));
                        // GetAttribute returns an empty string for a missing attribute, which is
                        // mapped to -1; a written value such as "3" parses to 3. Since the save
                        // methods always write controller_type as a number, a saved -1 reads back
                        // as -1 too.
                        string disk_ctrl_str = xe_diskinfo.GetAttribute("controller_type");
                        if (disk_ctrl_str != "") {
                            diskInfo.controller_type = long.Parse(disk_ctrl_str);
                        }
                        else {
                            diskInfo.controller_type = -1;
                        }

                        // Unlike controller_type, address has no fallback: a missing attribute
                        // gives "" and int.Parse throws FormatException.
                        diskInfo.address = int.Parse(xe_diskinfo.GetAttribute("address"));

                        // Disks keep file order, which is the order the save methods wrote them
                        // in.
                        vmInfo.disksInfo.Add(diskInfo);
                    }
                }
                else if (node.Name == "nics_info") {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes) {
                        Nic nic = new Nic();
                        XmlElement xe = (XmlElement)child;
                        nic.mac = xe.GetAttribute("mac");
                        // staticmac goes through bool.Parse, so a nic element without it throws;
                        // the other nic attributes come back as an empty string when missing.
                        nic.staticmacaddress = bool.Parse(xe.GetAttribute("staticmac"));
                        nic.elementname = xe.GetAttribute("elementname");
                        nic.connection = xe.GetAttribute("connection");
                        vmInfo.nicInfo.Add(nic);
                    }
                }
            }

            return vmInfo;
        }

        /// <summary>
        /// Builds a VMInfo from restoreDir\vmconfig.xml with disk paths relocated into restoreDir.
        /// There is no try/catch, so a missing file or a bad value throws to the caller.
        /// </summary>
        public static VMInfo GetRestoreVMConfig(string restoreDir, bool bmount)
        {
            VMInfo vmInfo = new VMInfo();
            string configXmlPath = restoreDir + "\\vmconfig.xml";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(configXmlPath);

            // SelectSingleNode returns null when the root is not vm, and reading ChildNodes from
            // that null then throws NullReferenceException.
            XmlNodeList xmlNL = xmlDoc.SelectSingleNode("vm").ChildNodes;
            foreach (XmlNode node in xmlNL)
            {
                if (node.Name == "name")
                {
                    vmInfo.name = node.InnerText;
                }
                else if (node.Name == "uuid")
                {
                    vmInfo.uuid = node.InnerText;
                }
                else if (node.Name == "mem_size")
                {
                    vmInfo.memSize = int.Parse(node.InnerText);
                }
                else if (node.Name == "cpu_number")
                {
                    vmInfo.cpuNum = int.Parse(node.InnerText);
                }
                else if (node.Name == "disks_info")
                {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes)
                    {
                        DiskInfo diskInfo = new DiskInfo();
                        XmlElement xe_diskinfo = (XmlElement)child;
                        diskInfo.tail = bool.Parse(xe_diskinfo.GetAttribute("tail"));
                        diskInfo.size = long.Parse(xe_diskinfo.GetAttribute("size"));
                        string disk_ctrl_str = xe_diskinfo.GetAttribute("controller_type");
                        if (disk_ctrl_str != "") {
                            diskInfo.controller_type = long.Parse(disk_ctrl_str);
                        }
                        else {
                            diskInfo.controller_type = -1;
                        }
                        diskInfo.address = int.Parse(xe_diskinfo.GetAttribute("address"));
                        
                        // Only the text after the last backslash is kept; with no backslash
                        // LastIndexOf gives -1 and +1 makes it the whole string. When mounted,
                        // spaces become underscores and the name is appended to restoreDir with no
                        // separator: "C:\VMs\My Disk.vhdx" with restoreDir "D:\m\" gives path
                        // "D:\m\My_Disk.vhdx", while name stays "My Disk.vhdx".
                        if (bmount) {
                            string file_path = child.InnerText;
                            string path = file_path.Substring(file_path.LastIndexOf("\\")+1);
                            diskInfo.path = restoreDir + path.Replace(' ', '_');
                            diskInfo.name = path;
                        }
                        else
                        {
                            // Otherwise the file is placed under the Virtual Hard Disks subfolder
                            // with its spaces kept: restoreDir "D:\r" gives "D:\r\Virtual Hard
                            // Disks\My Disk.vhdx".
                            string file_path = child.InnerText;
                            string path = file_path.Substring(file_path.LastIndexOf("\\") + 1);
                            diskInfo.path = restoreDir + "\\Virtual Hard Disks\\" + path;
                            diskInfo.name = path;
                        }

                        vmInfo.disksInfo.Add(diskInfo);
                    }
                }
                else if (node.Name == "nics_info")
                {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes)
                    {
                        Nic nic = new Nic();
                        XmlElement xe = (XmlElement)child;
                        nic.mac = xe.GetAttribute("mac");
                        nic.staticmacaddress = bool.Parse(xe.GetAttribute("staticmac"));
                        nic.elementname = xe.GetAttribute("elementname");
                        nic.connection = xe.GetAttribute("connection");
                        vmInfo.nicInfo.Add(nic);
                    }
                }
            }

            return vmInfo;
        }

        /// <summary>
        /// Adds the disks listed in restoreDir\vmconfig2.xml to vmInfo.fulldisksInfo, leaving every
        /// other field of vmInfo alone. It returns false only when that file is absent; malformed
        /// content throws. Entries are appended, so calling it twice on one VMInfo lists each disk
        /// twice.
        /// </summary>
        public static bool GetFullPointDisks(string restoreDir, ref VMInfo vmInfo)
        {
            string fullconfig_path = restoreDir + "\\vmconfig2.xml";

            XmlDocument xmlDoc = new XmlDocument();
            if (System.IO.File.Exists(fullconfig_path))
            {
                xmlDoc.Load(fullconfig_path);
            }
            else
            {
                return false;
            }

            XmlNodeList xmlNL = xmlDoc.SelectSingleNode("vm").ChildNodes;
            foreach (XmlNode node in xmlNL)
            {
                if (node.Name == "disks_info")
                {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes)
                    {
                        // Defaults are set first because this reader never reads address, so it
                        // stays 0, and controller_type keeps -1 when the attribute is empty.
                        DiskInfo diskInfo = new DiskInfo();
                        XmlElement xe_diskinfo = (XmlElement)child;
                        diskInfo.tail = false;
                        diskInfo.size = 0;
                        diskInfo.controller_type = -1;
                        diskInfo.address = 0;

                        string file_path = child.InnerText;
                        string path = file_path.Substring(file_path.LastIndexOf("\\") + 1);
                        diskInfo.name = path;
                        diskInfo.path = restoreDir + "\\Virtual Hard Disks\\" + path;
                        diskInfo.size = long.Parse(xe_diskinfo.GetAttribute("size"));
                        diskInfo.tail = bool.Parse(xe_diskinfo.GetAttribute("tail"));
                        string disk_ctrl_str = xe_diskinfo.GetAttribute("controller_type");
                        if (disk_ctrl_str != "")
                        {
                            diskInfo.controller_type = long.Parse(disk_ctrl_str);
                        }

                        // These entries go to fulldisksInfo, kept apart from disksInfo.
                        vmInfo.fulldisksInfo.Add(diskInfo);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Does what GetRestoreVMConfig does without mount handling, but fills the caller's VMInfo
        /// and then also loads vmconfig2.xml into fulldisksInfo. It always returns true; a missing
        /// vmconfig.xml or a bad value throws instead.
        /// </summary>
        public static bool LanFreeGetVmconfig(string restoreDir, ref VMInfo vmInfo) {
            string configXmlPath = restoreDir + "\\vmconfig.xml";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(configXmlPath);

            XmlNodeList xmlNL = xmlDoc.SelectSingleNode("vm").ChildNodes;
            foreach (XmlNode node in xmlNL) {
                if (node.Name == "name") {
                    vmInfo.name = node.InnerText;
                }
                else if (node.Name == "uuid") {
                    vmInfo.uuid = node.InnerText;
                }
                else if (node.Name == "mem_size") {
                    vmInfo.memSize = int.Parse(node.InnerText);
                }
                else if (node.Name == "cpu_number") {
                    vmInfo.cpuNum = int.Parse(node.InnerText);
                }
                else if (node.Name == "disks_info") {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes) {
                        DiskInfo diskInfo = new DiskInfo();
                        XmlElement xe_diskinfo = (XmlElement)child;
                        diskInfo.tail = bool.Parse(xe_diskinfo.GetAttribute("tail"));
                        diskInfo.size = long.Parse(xe_diskinfo.GetAttribute("size"));
                        string disk_ctrl_str = xe_diskinfo.GetAttribute("controller_type");
                        if (disk_ctrl_str != "") {
                            diskInfo.controller_type = long.Parse(disk_ctrl_str);
                        }
                        else {
                            diskInfo.controller_type = -1;
                        }
                        diskInfo.address = int.Parse(xe_diskinfo.GetAttribute("address"));
                        string file_path = child.InnerText;
                        string path = file_path.Substring(file_path.LastIndexOf("\\") + 1);
                        diskInfo.name = path;
                        // Same relocation as the non-mount restore case: only the file name is
                        // kept and placed under restoreDir\Virtual Hard Disks.
                        diskInfo.path = restoreDir + "\\Virtual Hard Disks\\" + path;

                        vmInfo.disksInfo.Add(diskInfo);
                    }
                }
                else if (node.Name == "nics_info") {
                    XmlNodeList childNodes = node.ChildNodes;
                    foreach (XmlNode child in childNodes) {
                        Nic nic = new Nic();
                        XmlElement xe = (XmlElement)child;
                        nic.mac = xe.GetAttribute("mac");
                        nic.staticmacaddress = bool.Parse(xe.GetAttribute("staticmac"));
                        nic.elementname = xe.GetAttribute("elementname");
                        nic.connection = xe.GetAttribute("connection");
                        vmInfo.nicInfo.Add(nic);
                    }
                }
            }

            // vmconfig2.xml is optional here. Unlike GetFullPointDisks, this block never reads
            // "tail", so tail stays false.
            string fullconfig_path = restoreDir + "\\vmconfig2.xml";

            if (System.IO.File.Exists(fullconfig_path)) {
                XmlDocument fullXmlDoc = new XmlDocument();
                fullXmlDoc.Load(fullconfig_path);

                XmlNodeList fullXmlNL = fullXmlDoc.SelectSingleNode("vm").ChildNodes;
                foreach (XmlNode node in fullXmlNL) {
                    if (node.Name == "disks_info") {
                        XmlNodeList childNodes = node.ChildNodes;
                        foreach (XmlNode child in childNodes) {
                            DiskInfo diskInfo = new DiskInfo();
                            XmlElement xe_diskinfo = (XmlElement)child;
                            diskInfo.tail = false;
                            diskInfo.size = 0;
                            diskInfo.controller_type = -1;
                            diskInfo.address = 0;

                            string file_path = child.InnerText;
                            string path = file_path.Substring(file_path.LastIndexOf("\\") + 1);
                            diskInfo.name = path;
                            diskInfo.path = restoreDir + "\\Virtual Hard Disks\\" + path;
                            diskInfo.size = long.Parse(xe_diskinfo.GetAttribute("size"));
                            string disk_ctrl_str = xe_diskinfo.GetAttribute("controller_type");
                            if (disk_ctrl_str != "") {
                                diskInfo.controller_type = long.Parse(disk_ctrl_str);
                            }

                            vmInfo.fulldisksInfo.Add(diskInfo);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes vmInfo to execu_path + vm_uuid + vm_config_name, the file GetFullVMConfig reads,
        /// and XmlDocument.Save replaces any earlier file at that path. Elements are written in the
        /// order name, uuid, mem_size, cpu_number, disks_info, nics_info. It returns true whenever
        /// Save completes; a write error throws.
        /// </summary>
        public static bool SaveVMConfige(VMInfo vmInfo, string savedDir, string vm_uuid, bool bUpload = false) {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration dec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(dec);
            XmlElement vm_node = xmlDoc.CreateElement("vm");
            xmlDoc.AppendChild(vm_node);

            XmlElement name_element = xmlDoc.CreateElement("name");
            name_element.InnerText = vmInfo.name;
            vm_node.AppendChild(name_element);

            XmlElement uuid_element = xmlDoc.CreateElement("uuid");
            uuid_element.InnerText = vmInfo.uuid;
            vm_node.AppendChild(uuid_element);

            XmlElement mem_Size = xmlDoc.CreateElement("mem_size");
            mem_Size.InnerText = vmInfo.memSize.ToString();
            vm_node.AppendChild(mem_Size);

            XmlElement cpu_number = xmlDoc.CreateElement("cpu_number");
            cpu_number.InnerText = vmInfo.cpuNum.ToString();
            vm_node.AppendChild(cpu_number);

            XmlNode disk_node = xmlDoc.CreateElement("disks_info");
            foreach (DiskInfo diskInfo in vmInfo.disksInfo) {
                XmlElement diskinfo_element = xmlDoc.CreateElement("disk");
                diskinfo_element.SetAttribute("tail", diskInfo.tail.ToString());
                diskinfo_element.SetAttribute("size", diskInfo.size.ToString());
                // controller_type is always written, so -1 for an unknown controller is saved as
                // "-1" rather than as a missing attribute, and the readers turn it back into -1.
                diskinfo_element.SetAttribute("controller_type", diskInfo.controller_type.ToString());
                diskinfo_element.SetAttribute("address", diskInfo.address.ToString());
                // The full disk path is stored as element text; the restore readers later keep
                // only its file name, while GetFullVMConfig keeps it whole.
                diskinfo_element.InnerText = diskInfo.path;

                disk_node.AppendChild(diskinfo_element);
            }
            vm_node.AppendChild(disk_node);

            XmlNode nic_node = xmlDoc.CreateElement("nics_info");
            foreach (Nic nic in vmInfo.nicInfo) {
                XmlElement nicinfo_element = xmlDoc.CreateElement("nic");
                nicinfo_element.SetAttribute("mac", nic.mac);
                nicinfo_element.SetAttribute("staticmac", nic.staticmacaddress.ToString());
                nicinfo_element.SetAttribute("elementname", nic.elementname);
                nicinfo_element.SetAttribute("connection", nic.connection);
                nic_node.AppendChild(nicinfo_element);
            }
            vm_node.AppendChild(nic_node);

            string vmConfigPath = VirtualMachine.execu_path + vm_uuid + VirtualMachine.vm_config_name;
            xmlDoc.Save(vmConfigPath);

            return true;
        }

        /// <summary>
        /// Same layout as SaveVMConfige, written to savedDir\save_file_name; saved as vmconfig.xml
        /// or vmconfig2.xml in a directory, the file is what GetRestoreVMConfig, GetFullPointDisks
        /// and LanFreeGetVmconfig load from that directory.
        /// </summary>
        public static bool SaveVmConfig(VMInfo vmInfo, string savedDir, string save_file_name)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration dec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(dec);
            XmlElement vm_node = xmlDoc.CreateElement("vm");
            xmlDoc.AppendChild(vm_node);

            XmlElement name_element = xmlDoc.CreateElement("name");
            name_element.InnerText = vmInfo.name;
            vm_node.AppendChild(name_element);

            XmlElement uuid_element = xmlDoc.CreateElement("uuid");
            uuid_element.InnerText = vmInfo.uuid;
            vm_node.AppendChild(uuid_element);

            XmlElement mem_Size = xmlDoc.CreateElement("mem_size");
            mem_Size.InnerText = vmInfo.memSize.ToString();
            vm_node.AppendChild(mem_Size);

            XmlElement cpu_number = xmlDoc.CreateElement("cpu_number");
            cpu_number.InnerText = vmInfo.cpuNum.ToString();
            vm_node.AppendChild(cpu_number);

            XmlNode disk_node = xmlDoc.CreateElement("disks_info");
            foreach (DiskInfo diskInfo in vmInfo.disksInfo)
            {
                XmlElement diskinfo_element = xmlDoc.CreateElement("disk");
                diskinfo_element.SetAttribute("tail", diskInfo.tail.ToString());
                diskinfo_element.SetAttribute("size", diskInfo.size.ToString());
                diskinfo_element.SetAttribute("controller_type", diskInfo.controller_type.ToString());
                diskinfo_element.SetAttribute("address", diskInfo.address.ToString());
                diskinfo_element.InnerText = diskInfo.path;

                disk_node.AppendChild(diskinfo_element);
            }
            vm_node.AppendChild(disk_node);

            XmlNode nic_node = xmlDoc.CreateElement("nics_info");
            foreach (Nic nic in vmInfo.nicInfo)
            {
                XmlElement nicinfo_element = xmlDoc.CreateElement("nic");
                nicinfo_element.SetAttribute("mac", nic.mac);
                nicinfo_element.SetAttribute("staticmac", nic.staticmacaddress.ToString());
                nicinfo_element.SetAttribute("elementname", nic.elementname);
                nicinfo_element.SetAttribute("connection", nic.connection);
                nic_node.AppendChild(nicinfo_element);
            }
            vm_node.AppendChild(nic_node);

            // savedDir is joined with a single backslash, so "D:\b" and "cfg.xml" give
            // "D:\b\cfg.xml".
            string vmConfigPath = savedDir + "\\" + save_file_name;
            xmlDoc.Save(vmConfigPath);

            return true;
        }

        /// <summary>
        /// Same layout again, saved as execu_path + vm_uuid + "_fullvmconfig.xml" next to the
        /// per-UUID config. Only disksInfo is written here; none of the three save methods writes
        /// fulldisksInfo.
        /// </summary>
        public static bool SaveFullVMConfige(VMInfo vmInfo, string vm_uuid)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration dec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(dec);
            XmlElement vm_node = xmlDoc.CreateElement("vm");
            xmlDoc.AppendChild(vm_node);

            XmlElement name_element = xmlDoc.CreateElement("name");
            name_element.InnerText = vmInfo.name;
            vm_node.AppendChild(name_element);

            XmlElement uuid_element = xmlDoc.CreateElement("uuid");
            uuid_element.InnerText = vmInfo.uuid;
            vm_node.AppendChild(uuid_element);

            XmlElement mem_Size = xmlDoc.CreateElement("mem_size");
            mem_Size.InnerText = vmInfo.memSize.ToString();
            vm_node.AppendChild(mem_Size);

            XmlElement cpu_number = xmlDoc.CreateElement("cpu_number");
            cpu_number.InnerText = vmInfo.cpuNum.ToString();
            vm_node.AppendChild(cpu_number);

            XmlNode disk_node = xmlDoc.CreateElement("disks_info");
            foreach (DiskInfo diskInfo in vmInfo.disksInfo)
            {
                XmlElement diskinfo_element = xmlDoc.CreateElement("disk");
                diskinfo_element.SetAttribute("tail", diskInfo.tail.ToString());
                diskinfo_element.SetAttribute("size", diskInfo.size.ToString());
                diskinfo_element.SetAttribute("controller_type", diskInfo.controller_type.ToString());
                diskinfo_element.SetAttribute("address", diskInfo.address.ToString());
                diskinfo_element.InnerText = diskInfo.path;
                disk_node.AppendChild(diskinfo_element);
            }
            vm_node.AppendChild(disk_node);

            XmlNode nic_node = xmlDoc.CreateElement("nics_info");
            foreach (Nic nic in vmInfo.nicInfo)
            {
                XmlElement nicinfo_element = xmlDoc.CreateElement("nic");
                nicinfo_element.SetAttribute("mac", nic.mac);
                nicinfo_element.SetAttribute("staticmac", nic.staticmacaddress.ToString());
                nicinfo_element.SetAttribute("elementname", nic.elementname);
                nicinfo_element.SetAttribute("connection", nic.connection);
                nic_node.AppendChild(nicinfo_element);
            }
            vm_node.AppendChild(nic_node);

            string vmConfigPath = VirtualMachine.execu_path + vm_uuid + "_fullvmconfig.xml";
            // Any existing file at that path is removed first, so a failure to delete throws
            // before anything is written.
            if (System.IO.File.Exists(vmConfigPath))
            {
                System.IO.File.Delete(vmConfigPath);
            }
            xmlDoc.Save(vmConfigPath);

            return true;
        }
    }
}
