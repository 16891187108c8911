// Stand-in for WMI and Hyper-V: the methods of the Hyper-V management services that the agent
// calls, carried out on HyperVHost.xml and on the disk files themselves.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    internal static partial class HyperVHost
    {
        private const uint Completed = 0;
        private const uint Started = 4096;
        private const uint Failed = 32768;

        /// <summary>
        /// Runs a method of a service class. A method that changes the host writes the file back
        /// and answers Started with a job that has already ended.
        /// </summary>
        internal static ManagementBaseObject Invoke(string className, string method, ManagementBaseObject inParams)
        {
            ManagementBaseObject outParams = new ManagementBaseObject("__PARAMETERS");
            lock (s_lock)
            {
                XElement host = Load();
                string error = null;
                switch (className + "." + method)
                {
                    case "Msvm_VirtualSystemManagementService.CreateVirtualSystemSnapshot":
                        {
                            XElement vm = FindVm(host, KeyOf((string)inParams["SourceSystem"]));
                            if (vm == null)
                            {
                                error = "The virtual machine is not found.";
                                break;
                            }
                            string id = Guid.NewGuid().ToString().ToUpper();
                            string time = DateTime.Now.ToString("M/d/yyyy - h:mm:ss tt", CultureInfo.InvariantCulture);
                            vm.Add(new XElement("snapshot", new XAttribute("id", id), new XAttribute("name", Attr(vm, "name") + " - (" + time + ")")));
                            // From now on the machine writes to a new differencing disk beside each
                            // of its disks, named <disk>_<snapshot id>.avhd.
                            foreach (XElement disk in vm.Elements("disk").Where(d => Attr(d, "path") != ""))
                            {
                                string parent = Attr(disk, "path");
                                string child = parent.Substring(0, parent.Length - Path.GetExtension(parent).Length) + "_" + id + ".avhd";
                                XElement parentVhd = FindVhd(host, parent);
                                File.Create(child).Dispose();
                                host.Add(new XElement("vhd", new XAttribute("path", child), new XAttribute("parent", NameOf(parent)), new XAttribute("type", "4"),
                                    new XAttribute("size", parentVhd == null ? new FileInfo(parent).Length.ToString() : Attr(parentVhd, "size", new FileInfo(parent).Length.ToString()))));
                                disk.SetAttributeValue("path", child);
                            }
                            outParams["SnapshotSettingData"] = PathOf(host, "Msvm_VirtualSystemSettingData", "InstanceID", "Microsoft:" + id);
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.RemoveVirtualSystemSnapshot":
                        {
                            XElement snapshot = FindSnapshot(host, KeyOf((string)inParams["SnapshotSettingData"]));
                            if (snapshot == null)
                                error = "The snapshot is not found.";
                            else
                                snapshot.Remove();
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.ModifyVirtualSystem":
                        {
                            ManagementBaseObject data = ManagementBaseObject.Parse((string)inParams["SystemSettingData"]);
                            string instanceId = (string)data["InstanceID"];
                            XElement target = FindSnapshot(host, instanceId) ?? host.Elements("vm").FirstOrDefault(v => "Microsoft:" + Attr(v, "id") == instanceId);
                            if (target == null)
                                error = "The settings are not found.";
                            else
                                target.SetAttributeValue("name", (string)data["ElementName"]);
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.DefineVirtualSystem":
                        {
                            ManagementBaseObject data = ManagementBaseObject.Parse((string)inParams["SystemSettingData"]);
                            string id = Guid.NewGuid().ToString().ToUpper();
                            host.Add(new XElement("vm", new XAttribute("id", id), new XAttribute("name", (string)data["ElementName"] ?? "New Virtual Machine"),
                                new XAttribute("state", "3"), new XAttribute("memory", "512"), new XAttribute("cpus", "1"), new XAttribute("dir", (string)data["ExternalDataRoot"] ?? "")));
                            outParams["DefinedSystem"] = PathOf(host, "Msvm_ComputerSystem", "Name", id);
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.DestroyVirtualSystem":
                        {
                            XElement vm = FindVm(host, KeyOf((string)inParams["ComputerSystem"]));
                            if (vm == null)
                                error = "The virtual machine is not found.";
                            else
                                vm.Remove();
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.ModifyVirtualSystemResources":
                        {
                            XElement vm = FindVm(host, KeyOf((string)inParams["ComputerSystem"]));
                            if (vm == null)
                            {
                                error = "The virtual machine is not found.";
                                break;
                            }
                            foreach (string text in (string[])inParams["ResourceSettingData"])
                            {
                                ManagementBaseObject data = ManagementBaseObject.Parse(text);
                                if (data.ClassName == "Msvm_MemorySettingData")
                                    vm.SetAttributeValue("memory", data["VirtualQuantity"]);
                                else if (data.ClassName == "Msvm_ProcessorSettingData")
                                    vm.SetAttributeValue("cpus", data["VirtualQuantity"]);
                            }
                        }
                        break;
                    case "Msvm_VirtualSystemManagementService.AddVirtualSystemResources":
                        {
                            XElement vm = FindVm(host, KeyOf((string)inParams["TargetSystem"]));
                            if (vm == null)
                            {
                                error = "The virtual machine is not found.";
                                break;
                            }
                            string[] texts = (string[])inParams["ResourceSettingData"];
                            string[] created = new string[texts.Length];
                            for (int i = 0; i < texts.Length && error == null; i++)
                                created[i] = AddResource(host, vm, ManagementBaseObject.Parse(texts[i]), ref error);
                            outParams["NewResources"] = created;
                        }
                        break;
                    case "Msvm_ImageManagementService.GetVirtualHardDiskInfo":
                    case "Msvm_ImageManagementService.GetVirtualHardDiskSettingData":
                        {
                            string path = (string)inParams["Path"];
                            if (!File.Exists(path))
                            {
                                outParams["ReturnValue"] = Failed;
                                return outParams;
                            }
                            XElement vhd = FindVhd(host, path);
                            long length = new FileInfo(path).Length;
                            ManagementBaseObject info = new ManagementBaseObject("Msvm_VirtualHardDiskInfo");
                            info["Path"] = path;
                            info["Type"] = ushort.Parse(vhd == null ? "3" : Attr(vhd, "type", "3"));
                            info["ParentPath"] = vhd == null || Attr(vhd, "parent") == "" ? "" : Beside(path, Attr(vhd, "parent"));
                            info["MaxInternalSize"] = ulong.Parse(vhd == null ? length.ToString() : Attr(vhd, "size", length.ToString()));
                            info["FileSize"] = (ulong)length;
                            outParams[method == "GetVirtualHardDiskInfo" ? "Info" : "SettingData"] = info.GetText(TextFormat.CimDtd20);
                            outParams["ReturnValue"] = Completed;
                            return outParams;
                        }
                    case "Msvm_ImageManagementService.MergeVirtualHardDisk":
                        {
                            // The child's data goes into its parent and the child file is gone.
                            string child = (string)inParams["SourcePath"];
                            string parent = (string)inParams["DestinationPath"];
                            XElement vhd = FindVhd(host, child);
                            if (!File.Exists(child) || !File.Exists(parent) || vhd == null || NameOf(Attr(vhd, "parent")) != NameOf(parent))
                            {
                                error = "The disk is not a child of the destination disk.";
                                break;
                            }
                            File.Delete(child);
                            if (string.Equals(Attr(vhd, "path"), child, StringComparison.OrdinalIgnoreCase))
                                vhd.Remove();
                        }
                        break;
                    case "Msvm_VirtualSwitchManagementService.CreateSwitchPort":
                        {
                            string switchId = KeyOf((string)inParams["VirtualSwitch"]);
                            if (!host.Elements("switch").Any(s => string.Equals(Attr(s, "id"), switchId, StringComparison.OrdinalIgnoreCase)))
                            {
                                outParams["ReturnValue"] = Failed;
                                return outParams;
                            }
                            outParams["CreatedSwitchPort"] = SwitchPortPath(host, switchId, (string)inParams["Name"]);
                            outParams["ReturnValue"] = Completed;
                            return outParams;
                        }
                    default:
                        throw new NotSupportedException("The stand-in has no method " + className + "." + method);
                }
                if (error == null)
                    host.Save(FilePath);
                outParams["Job"] = NewJob(host, error);
                outParams["ReturnValue"] = Started;
            }
            return outParams;
        }

        /// <summary>
        /// A drive is added empty at its controller and address; a disk image goes into the drive
        /// named by its Parent, and only when its file exists; a NIC is connected to the switch of
        /// the port in its Connection.
        /// </summary>
        private static string AddResource(XElement host, XElement vm, ManagementBaseObject data, ref string error)
        {
            string id = Attr(vm, "id");
            if (data.ClassName == "Msvm_SyntheticEthernetPortSettingData")
            {
                string[] connection = (string[])data["Connection"];
                string port = connection == null ? "" : connection[0];
                vm.Add(new XElement("nic", new XAttribute("mac", (string)data["Address"] ?? ""), new XAttribute("static", data["StaticMacAddress"] ?? false),
                    new XAttribute("name", (string)data["ElementName"] ?? ""), new XAttribute("switch", KeyOf(port, "SystemName")), new XAttribute("port", KeyOf(port, "Name"))));
                return PathOf(host, data.ClassName, "InstanceID", "Microsoft:" + id + "\\Nic" + (vm.Elements("nic").Count() - 1));
            }

            ushort type = (ushort)data["ResourceType"];
            if (type == 22)
            {
                string controller = KeyOf((string)data["Parent"]);
                vm.Add(new XElement("disk", new XAttribute("controller", controller.Substring(controller.LastIndexOf("Controller") + 10)),
                    new XAttribute("address", (string)data["Address"] ?? "0"), new XAttribute("path", "")));
                return PathOf(host, data.ClassName, "InstanceID", "Microsoft:" + id + "\\Disk" + (vm.Elements("disk").Count() - 1) + "\\D");
            }
            if (type == 21)
            {
                string drive = KeyOf((string)data["Parent"]);
                string file = ((string[])data["Connection"])[0];
                XElement disk = vm.Elements("disk").Where((d, i) => "Microsoft:" + id + "\\Disk" + i + "\\D" == drive).FirstOrDefault();
                if (disk == null || !File.Exists(file))
                {
                    error = "The system cannot find the file specified: " + file;
                    return null;
                }
                disk.SetAttributeValue("path", file);
                return PathOf(host, data.ClassName, "InstanceID", drive.Substring(0, drive.Length - 1) + "L");
            }
            error = "The stand-in adds no resource of type " + type;
            return null;
        }

        private static XElement FindVm(XElement host, string id)
        {
            return host.Elements("vm").FirstOrDefault(v => string.Equals(Attr(v, "id"), id, StringComparison.OrdinalIgnoreCase));
        }

        private static XElement FindSnapshot(XElement host, string instanceId)
        {
            return host.Elements("vm").Elements("snapshot").FirstOrDefault(s => "Microsoft:" + Attr(s, "id") == instanceId);
        }

        /// <summary>
        /// The vhd entry of a disk file: the one with its path, else the one with its file name, so
        /// that a copy in another folder is the same kind of disk.
        /// </summary>
        private static XElement FindVhd(XElement host, string path)
        {
            return host.Elements("vhd").FirstOrDefault(v => string.Equals(Attr(v, "path"), path, StringComparison.OrdinalIgnoreCase))
                ?? host.Elements("vhd").FirstOrDefault(v => string.Equals(NameOf(Attr(v, "path")), NameOf(path), StringComparison.OrdinalIgnoreCase));
        }

        private static string NameOf(string path)
        {
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// A differencing disk names its parent, which is looked for in the child's own folder.
        /// </summary>
        private static string Beside(string child, string parent)
        {
            return child.Substring(0, child.Length - NameOf(child).Length) + NameOf(parent);
        }

        private static string NewJob(XElement host, string error)
        {
            string id = Guid.NewGuid().ToString().ToUpper();
            ManagementObject job = new ManagementObject("Msvm_ConcreteJob", PathOf(host, "Msvm_ConcreteJob", "InstanceID", id));
            job["InstanceID"] = id;
            job["ElementName"] = "Job";
            job["JobState"] = (ushort)(error == null ? 7 : 10);
            job["JobStatus"] = error == null ? "Job completed successfully" : "Exception";
            job["ErrorCode"] = (ushort)(error == null ? 0 : 32768);
            job["ErrorDescription"] = error ?? "";
            lock (s_jobs)
            {
                s_jobs.Add(job);
            }
            return job.Path.Path;
        }
    }
}
