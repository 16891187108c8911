// Stand-in for WMI and Hyper-V: the plain Hyper-V host read from HyperVHost.xml beside the
// executable (format in the README), seen as the Msvm_* instances of root\virtualization, plus
// Win32_Volume and Win32_OperatingSystem from this machine itself.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static partial class HyperVHost
    {
        private static readonly object s_lock = new object();
        private static readonly List<ManagementObject> s_jobs = new List<ManagementObject>();

        /// <summary>
        /// Every instance links to the instances related to it, under the association's name.
        /// </summary>
        private class Instance : ManagementObject
        {
            public readonly List<KeyValuePair<string, Instance>> Links = new List<KeyValuePair<string, Instance>>();
            public Instance(string className, string path) : base(className, path) { }

            public void Link(string association, Instance other)
            {
                Links.Add(new KeyValuePair<string, Instance>(association, other));
                other.Links.Add(new KeyValuePair<string, Instance>(association, this));
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HyperVHost.xml"); }
        }

        private static XElement Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath).Root : new XElement("host");
        }

        private static string Attr(XElement e, string name, string fallback = "")
        {
            return (string)e.Attribute(name) ?? fallback;
        }

        private static string Prefix(XElement host, string ns)
        {
            return @"\\" + Attr(host, "name", Environment.MachineName) + @"\root\" + ns + ":";
        }

        private static string PathOf(XElement host, string className, string key, string value)
        {
            return Prefix(host, "virtualization") + className + "." + key + "=\"" + value + "\"";
        }

        /// <summary>
        /// The value of the last key in an instance path, such as the id in
        /// Msvm_ComputerSystem.Name="id".
        /// </summary>
        private static string KeyOf(string path, string key = null)
        {
            Match m = Regex.Match(path ?? "", (key == null ? "" : "(?<![A-Za-z])" + key) + "=\"([^\"]*)\"" + (key == null ? "$" : ""));
            return m.Groups[1].Value;
        }

        private static Instance Add(List<Instance> all, string path, string className, params object[] nameValues)
        {
            Instance obj = new Instance(className, path);
            for (int i = 0; i < nameValues.Length; i += 2)
                obj[(string)nameValues[i]] = nameValues[i + 1];
            all.Add(obj);
            return obj;
        }

        private static Instance AddSetting(List<Instance> all, XElement host, string className, string instanceId, params object[] nameValues)
        {
            Instance obj = Add(all, PathOf(host, className, "InstanceID", instanceId), className, nameValues);
            obj["InstanceID"] = instanceId;
            return obj;
        }

        private static string ControllerId(string vmid, ushort type)
        {
            return "Microsoft:" + vmid + "\\Controller" + type;
        }

        private static string SwitchPortPath(XElement host, string switchId, string port)
        {
            return Prefix(host, "virtualization") + "Msvm_SwitchPort.CreationClassName=\"Msvm_SwitchPort\",Name=\"" + port
                + "\",SystemCreationClassName=\"Msvm_VirtualSwitch\",SystemName=\"" + switchId + "\"";
        }

        /// <summary>
        /// All instances of the host as it is now in the file, with their associations.
        /// </summary>
        private static List<Instance> Instances(XElement host)
        {
            List<Instance> all = new List<Instance>();
            string hostName = Attr(host, "name", Environment.MachineName);
            Add(all, PathOf(host, "Msvm_ComputerSystem", "Name", hostName), "Msvm_ComputerSystem",
                "Name", hostName, "ElementName", hostName, "Caption", "Hosting Computer System", "EnabledState", (ushort)2);
            Add(all, PathOf(host, "Msvm_VirtualSystemManagementService", "Name", "vmms"), "Msvm_VirtualSystemManagementService", "Name", "vmms");
            Add(all, PathOf(host, "Msvm_ImageManagementService", "Name", "vhdsvc"), "Msvm_ImageManagementService", "Name", "vhdsvc");
            Add(all, PathOf(host, "Msvm_VirtualSwitchManagementService", "Name", "nvspwmi"), "Msvm_VirtualSwitchManagementService", "Name", "nvspwmi");

            // The default settings that new resources are made from.
            AddSetting(all, host, "Msvm_ResourceAllocationSettingData", "Microsoft:Definition\\SyntheticDiskDrive\\Default",
                "ResourceType", (ushort)22, "ResourceSubType", "Microsoft Synthetic Disk Drive", "ElementName", "Hard Drive", "Parent", null, "Address", null);
            AddSetting(all, host, "Msvm_ResourceAllocationSettingData", "Microsoft:Definition\\VirtualHardDisk\\Default",
                "ResourceType", (ushort)21, "ResourceSubType", "Microsoft Virtual Hard Disk", "ElementName", "Hard Disk Image", "Parent", null, "Connection", null);
            AddSetting(all, host, "Msvm_SyntheticEthernetPortSettingData", "Microsoft:Definition\\SyntheticEthernetPort\\Default",
                "ResourceType", (ushort)10, "ResourceSubType", "Microsoft Synthetic Ethernet Port", "ElementName", "Network Adapter",
                "Address", null, "StaticMacAddress", false, "Connection", null, "VirtualSystemIdentifiers", null);

            foreach (XElement sw in host.Elements("switch"))
                Add(all, PathOf(host, "Msvm_VirtualSwitch", "Name", Attr(sw, "id")), "Msvm_VirtualSwitch", "Name", Attr(sw, "id"), "ElementName", Attr(sw, "name"));

            foreach (XElement vm in host.Elements("vm"))
                AddVm(all, host, vm);

            int jobIndex = 0;
            foreach (XElement job in host.Elements("job"))
            {
                string id = "Host\\Job" + jobIndex++;
                AddSetting(all, host, "Msvm_ConcreteJob", id, "ElementName", Attr(job, "name"), "JobStatus", Attr(job, "status"),
                    "JobState", ushort.Parse(Attr(job, "state", "4")), "ErrorCode", (ushort)0, "ErrorDescription", "");
            }
            lock (s_jobs)
            {
                foreach (ManagementObject job in s_jobs)
                    Add(all, job.Path.Path, job.ClassName).Values = job.Values;
            }

            AddMachineInstances(all, host);
            return all;
        }

        private static void AddVm(List<Instance> all, XElement host, XElement vm)
        {
            string id = Attr(vm, "id");
            string name = Attr(vm, "name");
            Instance cs = Add(all, PathOf(host, "Msvm_ComputerSystem", "Name", id), "Msvm_ComputerSystem",
                "Name", id, "ElementName", name, "Caption", "Virtual Machine", "EnabledState", ushort.Parse(Attr(vm, "state", "3")));
            Instance settings = AddSetting(all, host, "Msvm_VirtualSystemSettingData", "Microsoft:" + id,
                "SystemName", id, "ElementName", name, "SettingType", (ushort)3, "ExternalDataRoot", Attr(vm, "dir"));
            cs.Link("Msvm_SettingsDefineState", settings);

            ulong memory = ulong.Parse(Attr(vm, "memory", "512"));
            settings.Link("Msvm_VirtualSystemSettingDataComponent", AddSetting(all, host, "Msvm_MemorySettingData", "Microsoft:" + id + "\\Memory",
                "ElementName", "Memory", "VirtualQuantity", memory, "Reservation", memory, "Limit", memory));
            settings.Link("Msvm_VirtualSystemSettingDataComponent", AddSetting(all, host, "Msvm_ProcessorSettingData", "Microsoft:" + id + "\\Processor",
                "ElementName", "Processor", "VirtualQuantity", ulong.Parse(Attr(vm, "cpus", "1"))));

            // Every machine has one IDE and one SCSI controller.
            Dictionary<string, string> controllers = new Dictionary<string, string>();
            foreach (ushort type in new ushort[] { 5, 6 })
            {
                Instance controller = AddSetting(all, host, "Msvm_ResourceAllocationSettingData", ControllerId(id, type),
                    "ResourceType", type, "ResourceSubType", type == 5 ? "Microsoft Emulated IDE Controller" : "Microsoft Synthetic SCSI Controller",
                    "ElementName", type == 5 ? "IDE Controller 0" : "SCSI Controller", "Address", "0");
                settings.Link("Msvm_VirtualSystemSettingDataComponent", controller);
                controllers[type.ToString()] = controller.Path.Path;
            }

            int index = 0;
            foreach (XElement disk in vm.Elements("disk"))
            {
                string driveId = "Microsoft:" + id + "\\Disk" + index + "\\D";
                Instance drive = AddSetting(all, host, "Msvm_ResourceAllocationSettingData", driveId,
                    "ResourceType", (ushort)22, "ResourceSubType", "Microsoft Synthetic Disk Drive", "ElementName", "Hard Drive",
                    "Parent", controllers[Attr(disk, "controller", "5")], "Address", Attr(disk, "address", "0"));
                settings.Link("Msvm_VirtualSystemSettingDataComponent", drive);
                if (Attr(disk, "path") != "")
                {
                    settings.Link("Msvm_VirtualSystemSettingDataComponent", AddSetting(all, host, "Msvm_ResourceAllocationSettingData", "Microsoft:" + id + "\\Disk" + index + "\\L",
                        "ResourceType", (ushort)21, "ResourceSubType", "Microsoft Virtual Hard Disk", "ElementName", "Hard Disk Image",
                        "Parent", drive.Path.Path, "Connection", new string[] { Attr(disk, "path") }));
                }
                index++;
            }

            index = 0;
            foreach (XElement nic in vm.Elements("nic"))
            {
                string sw = Attr(nic, "switch");
                string connection = sw == "" ? "" : SwitchPortPath(host, sw, Attr(nic, "port", id + "-" + index));
                settings.Link("Msvm_VirtualSystemSettingDataComponent", AddSetting(all, host, "Msvm_SyntheticEthernetPortSettingData", "Microsoft:" + id + "\\Nic" + index++,
                    "ResourceType", (ushort)10, "ResourceSubType", "Microsoft Synthetic Ethernet Port", "ElementName", Attr(nic, "name"),
                    "Address", Attr(nic, "mac"), "StaticMacAddress", bool.Parse(Attr(nic, "static", "false")), "Connection", new string[] { connection }));
            }

            foreach (XElement snapshot in vm.Elements("snapshot"))
            {
                cs.Link("Msvm_PreviousSettingData", AddSetting(all, host, "Msvm_VirtualSystemSettingData", "Microsoft:" + Attr(snapshot, "id"),
                    "SystemName", id, "ElementName", Attr(snapshot, "name"), "SettingType", (ushort)5));
            }
        }

        /// <summary>
        /// Win32_Volume and Win32_OperatingSystem of this machine, and the disk drives, partitions
        /// and logical disks that the host file lists.
        /// </summary>
        private static void AddMachineInstances(List<Instance> all, XElement host)
        {
            string cimv2 = Prefix(host, "cimv2");
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                object free = null;
                try
                {
                    free = (ulong)drive.AvailableFreeSpace;
                }
                catch (Exception)
                {
                }
                // In this stub, DeviceID and Name are both the drive's root name, such as C:\ or
                // /. Windows WMI gives a \\?\Volume{...}\ path as DeviceID.
                Add(all, cimv2 + "Win32_Volume.DeviceID=\"" + drive.Name + "\"", "Win32_Volume",
                    "DeviceID", drive.Name, "Name", drive.Name, "DriveType", DriveTypeOf(drive.DriveType), "FreeSpace", free);
            }

            // Caption is this machine's own OS name, taken from PRETTY_NAME in /etc/os-release
            // when that file exists. Real Win32_OperatingSystem gives the Windows product name.
            string caption = Environment.OSVersion.ToString();
            if (File.Exists("/etc/os-release"))
            {
                Match m = Regex.Match(File.ReadAllText("/etc/os-release"), "^PRETTY_NAME=\"?([^\"\\n]*)", RegexOptions.Multiline);
                if (m.Success)
                    caption = m.Groups[1].Value;
            }
            Add(all, cimv2 + "Win32_OperatingSystem=@", "Win32_OperatingSystem",
                "Caption", caption, "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", "CSName", Environment.MachineName);

            foreach (XElement disk in host.Elements("diskdrive"))
            {
                string index = Attr(disk, "index", "0");
                Instance drive = Add(all, cimv2 + "Win32_DiskDrive.DeviceID=\"\\\\\\\\.\\\\PHYSICALDRIVE" + index + "\"", "Win32_DiskDrive",
                    "Index", uint.Parse(index), "Status", Attr(disk, "status", "OK"));
                foreach (XElement part in disk.Elements("partition"))
                {
                    Instance partition = Add(all, cimv2 + "Win32_DiskPartition.DeviceID=\"" + Attr(part, "name") + "\"", "Win32_DiskPartition", "Name", Attr(part, "name"));
                    drive.Link("Win32_DiskDriveToDiskPartition", partition);
                    foreach (XElement logical in part.Elements("logicaldisk"))
                    {
                        partition.Link("Win32_LogicalDiskToPartition", Add(all, cimv2 + "Win32_LogicalDisk.DeviceID=\"" + Attr(logical, "name") + "\"", "Win32_LogicalDisk",
                            "Name", Attr(logical, "name"), "FreeSpace", ulong.Parse(Attr(logical, "free", "0")), "VolumeSerialNumber", Attr(logical, "serial")));
                    }
                }
            }
        }

        /// <summary>
        /// Win32_Volume's DriveType numbers: 2 removable, 3 local disk, 4 network, 5 CD, 6 RAM disk.
        /// </summary>
        private static uint DriveTypeOf(DriveType type)
        {
            switch (type)
            {
                case DriveType.NoRootDirectory: return 1;
                case DriveType.Removable: return 2;
                case DriveType.Fixed: return 3;
                case DriveType.Network: return 4;
                case DriveType.CDRom: return 5;
                case DriveType.Ram: return 6;
                default: return 0;
            }
        }

        /// <summary>
        /// Answers WQL of the form SELECT * | a,b FROM Class [WHERE a='x' and b=5 and c LIKE '%y'],
        /// comparing names and strings without regard to case, as WMI does.
        /// </summary>
        internal static List<ManagementObject> Query(string wql)
        {
            // Only this subset is parsed. A WHERE clause with OR, NOT, parentheses or operators
            // such as <, > or <> throws ArgumentException in this stub, whereas WMI accepts them.
            // A malformed query also throws ArgumentException here, where WMI raises
            // ManagementException.
            Match q = Regex.Match(wql, @"^\s*select\s+(?<props>.+?)\s+from\s+(?<cls>\w+)(\s+where\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!q.Success)
                throw new ArgumentException("Invalid query: " + wql);
            string[] props = q.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<Match> conditions = new List<Match>();
            if (q.Groups["where"].Success)
            {
                foreach (string cond in Regex.Split(q.Groups["where"].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match c = Regex.Match(cond, @"^\s*(?<name>\w+)\s*(?<op>=|like)\s*(?:'(?<value>[^']*)'|(?<value>\S+))\s*$", RegexOptions.IgnoreCase);
                    if (!c.Success)
                        throw new ArgumentException("Invalid query: " + wql);
                    conditions.Add(c);
                }
            }

            List<ManagementObject> result = new List<ManagementObject>();
            lock (s_lock)
            {
                foreach (Instance obj in Instances(Load()))
                {
                    if (!string.Equals(obj.ClassName, q.Groups["cls"].Value, StringComparison.OrdinalIgnoreCase) || !conditions.All(c => Matches(obj, c)))
                        continue;
                    ManagementObject found = new ManagementObject(obj.ClassName, obj.Path.Path);
                    foreach (KeyValuePair<string, object> p in obj.Values)
                    {
                        if (props[0] == "*" || props.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                            found[p.Key] = p.Value;
                    }
                    result.Add(found);
                }
            }
            return result;
        }

        private static bool Matches(ManagementObject obj, Match condition)
        {
            object value = obj[condition.Groups["name"].Value];
            if (value == null)
                return false;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            string wanted = condition.Groups["value"].Value;
            if (condition.Groups["op"].Value == "=")
                return string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
            // LIKE knows only % and _ in this stub. WMI's [a-z] ranges and [^...] sets are matched
            // here as literal bracket characters.
            string pattern = "^" + Regex.Escape(wanted).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal static ManagementObject Get(string path)
        {
            lock (s_lock)
            {
                // A path that is not found gives null in this stub. In WMI, getting a missing
                // object throws ManagementException with a not-found code.
                return Instances(Load()).FirstOrDefault(o => string.Equals(o.Path.Path, path, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The instances of relatedClass associated now with the instance at path, through
        /// relationshipClass when one is named.
        /// </summary>
        internal static List<ManagementObject> Related(string path, string relatedClass, string relationshipClass)
        {
            lock (s_lock)
            {
                Instance obj = Instances(Load()).FirstOrDefault(o => string.Equals(o.Path.Path, path, StringComparison.OrdinalIgnoreCase));
                if (obj == null)
                    return new List<ManagementObject>();
                // A null relatedClass matches nothing in this stub. WMI's GetRelated with no class
                // returns every associated instance.
                return obj.Links
                    .Where(l => string.Equals(l.Value.ClassName, relatedClass, StringComparison.OrdinalIgnoreCase)
                             && (relationshipClass == null || string.Equals(l.Key, relationshipClass, StringComparison.OrdinalIgnoreCase)))
                    .Select(l => (ManagementObject)l.Value).ToList();
            }
        }
    }
}
