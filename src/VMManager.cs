/*
 * Builds and removes Hyper-V guest machines through the root\virtualization WMI provider. CreateVM
 * defines an empty machine, then runs SetMemoryAndCpu, AddDisks and AddNics in that order, and
 * each of these stops at its first refused step. Every provider call is judged by MethodSucceeded,
 * which waits on the returned job when the call has only started. Resources are made by copying
 * the provider's default settings for a subtype (GetDefaultResource), filling them in, and adding
 * them with AddResource. The path AddResource returns becomes the parent of the next resource, as
 * a disk image hangs under its drive. One instance is shared through GetInstance.
 */
using System;
using System.Management;
using CommonUtil;
using HyperVBackup.CommonUtil;

namespace HyperVBackup
{
    /// <summary>
    /// Defines and destroys virtual machines through Msvm_VirtualSystemManagementService.
    /// </summary>
    class VMManager
    {
        /// <summary>
        /// These are compared with the ResourceType of a machine's settings to pick a controller.
        /// AddDisks maps any disk controller_type other than SCSIController to IDEController.
        /// </summary>
        private const ushort IDEController = 5;
        private const ushort SCSIController = 6;

        private VMManager()
        {
        }

        public static VMManager GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new VMManager();
            }
            return m_instance;
        }

        /// <summary>
        /// Defines a machine named info.name with its data under dir, then gives it the memory, CPU
        /// count, tail disks and NICs of info. Returns the new machine's id, or null when it could
        /// not be defined; created is true only when every step succeeded.
        /// </summary>
        public string CreateVM(VMInfo info, string dir, ref bool created)
        {
            // Reset first, so the caller sees false on every early exit, including the null return
            // after a failed define.
            created = false;
            ManagementScope scope = SystemService.GetInstance().GetManagementScope();
            ManagementObject vmService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");

            // The global settings are built from the class itself, with only the name and the data
            // root set. DefineVirtualSystem receives them as CIM DTD 2.0 text, with no resources,
            // so memory, processors, disks and NICs are all applied after the machine exists.
            ManagementObject globalSettings = new ManagementClass(@"root\virtualization:Msvm_VirtualSystemGlobalSettingData").CreateInstance();
            globalSettings["ElementName"] = info.name;
            globalSettings["ExternalDataRoot"] = dir;

            ManagementBaseObject inParams = vmService.GetMethodParameters("DefineVirtualSystem");
            inParams["SystemSettingData"] = globalSettings.GetText(TextFormat.CimDtd20);
            inParams["ResourceSettingData"] = null;
            inParams["SourceSetting"] = null;
            ManagementBaseObject outParams = vmService.InvokeMethod("DefineVirtualSystem", inParams, null);
            if (!MethodSucceeded(outParams, scope))
            {
                HVBLog.WriteLine(string.Format("DefineVirtualSystem failed, vm:{0}", info.name));
                return null;
            }

            // DefinedSystem holds the path of the new Msvm_ComputerSystem. Its Name is the id that
            // DestroyVirtualSystem later takes.
            ManagementObject vm = new ManagementObject((string)outParams["DefinedSystem"]);
            string vmid = (string)vm["Name"];
            HVBLog.WriteLine(string.Format("DefineVirtualSystem vm:{0} id:{1}", info.name, vmid));

            // The && chain stops at the first step that fails, so when AddDisks fails no NICs are
            // added. The id is still returned with created false, and the partly set up machine
            // stays defined.
            created = SetMemoryAndCpu(scope, vmService, vm, info) && AddDisks(scope, vmService, vm, info) && AddNics(scope, vmService, vm, info);
            return vmid;
        }

        public bool DestroyVirtualSystem(string vmid)
        {
            ManagementScope scope = SystemService.GetInstance().GetManagementScope();
            ManagementObject vm = Utility.GetTargetComputer(vmid, scope);
            // An unknown id returns false without calling the provider at all.
            if (vm == null)
            {
                return false;
            }

            ManagementObject vmService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            ManagementBaseObject inParams = vmService.GetMethodParameters("DestroyVirtualSystem");
            inParams["ComputerSystem"] = vm.Path.Path;
            ManagementBaseObject outParams = vmService.InvokeMethod("DestroyVirtualSystem", inParams, null);
            bool ret = MethodSucceeded(outParams, scope);
            HVBLog.WriteLine(string.Format("DestroyVirtualSystem vm:{0} result:{1}", vmid, ret));
            return ret;
        }

        private bool SetMemoryAndCpu(ManagementScope scope, ManagementObject vmService, ManagementObject vm, VMInfo info)
        {
            // The machine's current settings are reached through Msvm_SettingsDefineState, where
            // the machine plays ManagedElement and the related object plays SettingData. The first
            // result is taken, and the memory and processor settings are found below it.
            ManagementObject settings = First(vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null));
            ManagementObject memory = First(settings.GetRelated("Msvm_MemorySettingData"));
            // Quantity, reservation and limit all get the same info.memSize. Each is cast to ulong
            // to match the uint64 type of these properties.
            memory["VirtualQuantity"] = (ulong)info.memSize;
            memory["Reservation"] = (ulong)info.memSize;
            memory["Limit"] = (ulong)info.memSize;
            ManagementObject processor = First(settings.GetRelated("Msvm_ProcessorSettingData"));
            processor["VirtualQuantity"] = (ulong)info.cpuNum;

            ManagementBaseObject inParams = vmService.GetMethodParameters("ModifyVirtualSystemResources");
            inParams["ComputerSystem"] = vm.Path.Path;
            // Memory and processor go to the provider in a single ModifyVirtualSystemResources
            // call, each as embedded-instance text.
            inParams["ResourceSettingData"] = new string[] { memory.GetText(TextFormat.CimDtd20), processor.GetText(TextFormat.CimDtd20) };
            ManagementBaseObject outParams = vmService.InvokeMethod("ModifyVirtualSystemResources", inParams, null);
            if (!MethodSucceeded(outParams, scope))
            {
                HVBLog.WriteLine(string.Format("set memory {0} and cpu {1} failed", info.memSize, info.cpuNum));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each tail disk gets a synthetic drive at its address on the first controller of its
        /// type (IDE when the type was not recorded), and the disk file is inserted in that drive.
        /// </summary>
        private bool AddDisks(ManagementScope scope, ManagementObject vmService, ManagementObject vm, VMInfo info)
        {
            ManagementObject settings = First(vm.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null));
            foreach (DiskInfo disk in info.disksInfo)
            {
                // Only disks flagged tail are attached. The others are skipped and do not count as
                // failures.
                if (!disk.tail)
                    continue;

                ushort controllerType = disk.controller_type == SCSIController ? SCSIController : IDEController;
                ManagementObject controller = null;
                // The first setting whose ResourceType equals the wanted type is taken. On a
                // machine with two IDE controllers, every disk therefore goes to the one listed
                // first, at the disk's own address.
                foreach (ManagementObject res in settings.GetRelated("Msvm_ResourceAllocationSettingData"))
                {
                    if ((ushort)res["ResourceType"] == controllerType)
                    {
                        controller = res;
                        break;
                    }
                }
                // When there is no controller of that type, AddDisks returns false, and disks
                // attached earlier in the loop stay attached.
                if (controller == null)
                {
                    HVBLog.WriteLine(string.Format("no controller of type {0} for disk {1}", controllerType, disk.path));
                    return false;
                }

                // The drive hangs under the controller's path, and its Address is the slot as
                // text, so address 1 becomes "1".
                ManagementObject drive = GetDefaultResource(scope, "Msvm_ResourceAllocationSettingData", "Microsoft Synthetic Disk Drive");
                drive["Parent"] = controller.Path.Path;
                drive["Address"] = disk.address.ToString();
                // The drive must exist before the image is added, because the image's Parent is
                // the path the provider returns for the new drive.
                string drivePath = AddResource(scope, vmService, vm, drive);
                if (drivePath == null)
                {
                    HVBLog.WriteLine(string.Format("add drive for disk {0} failed", disk.path));
                    return false;
                }

                ManagementObject image = GetDefaultResource(scope, "Msvm_ResourceAllocationSettingData", "Microsoft Virtual Hard Disk");
                image["Parent"] = drivePath;
                // Connection carries the disk file path as a one-element array.
                image["Connection"] = new string[] { disk.path };
                if (AddResource(scope, vmService, vm, image) == null)
                {
                    HVBLog.WriteLine(string.Format("attach disk {0} failed", disk.path));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Each NIC keeps its MAC address and static flag, and is connected to a new port of the
        /// switch it had when that switch exists on this host.
        /// </summary>
        private bool AddNics(ManagementScope scope, ManagementObject vmService, ManagementObject vm, VMInfo info)
        {
            foreach (Nic nic in info.nicInfo)
            {
                // Each NIC starts from the default synthetic port settings.
                // VirtualSystemIdentifiers gets a fresh GUID wrapped in braces, such as
                // {1b4e28ba-2fa1-11d2-883f-0016d3cca427}.
                ManagementObject port = GetDefaultResource(scope, "Msvm_SyntheticEthernetPortSettingData", "Microsoft Synthetic Ethernet Port");
                port["ElementName"] = nic.elementname;
                port["Address"] = nic.mac;
                port["StaticMacAddress"] = nic.staticmacaddress;
                port["VirtualSystemIdentifiers"] = new string[] { "{" + Guid.NewGuid().ToString() + "}" };
                string switchPort = CreateSwitchPort(scope, nic.connection);
                // With no switch name, a switch that is missing on this host, or a refused port,
                // the NIC is still added, only without a connection.
                if (switchPort != null)
                {
                    port["Connection"] = new string[] { switchPort };
                }
                if (AddResource(scope, vmService, vm, port) == null)
                {
                    HVBLog.WriteLine(string.Format("add nic {0} failed", nic.mac));
                    return false;
                }
            }
            return true;
        }

        private string CreateSwitchPort(ManagementScope scope, string switchName)
        {
            if (string.IsNullOrEmpty(switchName))
                return null;

            // The switch is looked up by its Name key, not by its display name, and the first
            // match is used.
            ManagementObject vSwitch = Utility.QueryFirst(scope, string.Format("SELECT * FROM Msvm_VirtualSwitch WHERE Name='{0}'", switchName));
            if (vSwitch == null)
            {
                HVBLog.WriteLine(string.Format("virtual switch {0} not found, nic is not connected", switchName));
                return null;
            }

            ManagementObject switchService = Utility.GetServiceObject(scope, "Msvm_VirtualSwitchManagementService");
            ManagementBaseObject inParams = switchService.GetMethodParameters("CreateSwitchPort");
            inParams["VirtualSwitch"] = vSwitch.Path.Path;
            inParams["Name"] = Guid.NewGuid().ToString();
            inParams["FriendlyName"] = "Dynamic Ethernet Switch Port";
            inParams["ScopeOfResidence"] = null;
            ManagementBaseObject outParams = switchService.InvokeMethod("CreateSwitchPort", inParams, null);
            // Unlike the other provider calls, only Completed counts as success here. A Started
            // result is not waited on, and the method returns null for it.
            if ((uint)outParams["ReturnValue"] != ReturnCode.Completed)
            {
                HVBLog.WriteLine(string.Format("CreateSwitchPort on {0} failed with {1}", switchName, outParams["ReturnValue"]));
                return null;
            }
            return (string)outParams["CreatedSwitchPort"];
        }

        /// <summary>
        /// The default settings of a resource subtype, to be filled in and added to a machine.
        /// </summary>
        private ManagementObject GetDefaultResource(ManagementScope scope, string className, string subType)
        {
            // Default settings are the instances of that class and subtype whose InstanceID ends
            // in Default. The first match is returned, for the caller to fill in.
            return Utility.QueryFirst(scope, string.Format("SELECT * FROM {0} WHERE ResourceSubType='{1}' and InstanceID LIKE '%Default'", className, subType));
        }

        /// <summary>
        /// Adds one resource to the machine and returns the path of the resource it created, or
        /// null when the provider refused it.
        /// </summary>
        private string AddResource(ManagementScope scope, ManagementObject vmService, ManagementObject vm, ManagementObject resource)
        {
            ManagementBaseObject inParams = vmService.GetMethodParameters("AddVirtualSystemResources");
            inParams["TargetSystem"] = vm.Path.Path;
            inParams["ResourceSettingData"] = new string[] { resource.GetText(TextFormat.CimDtd20) };
            ManagementBaseObject outParams = vmService.InvokeMethod("AddVirtualSystemResources", inParams, null);
            if (!MethodSucceeded(outParams, scope))
            {
                return null;
            }
            // A single setting was sent, so only the first path in NewResources is returned.
            return ((string[])outParams["NewResources"])[0];
        }

        private static bool MethodSucceeded(ManagementBaseObject outParams, ManagementScope scope)
        {
            // Started means the provider runs the change as a job, and the outcome then comes from
            // Utility.JobCompleted on that job. Any other value besides Completed counts as
            // failure.
            uint ret = (uint)outParams["ReturnValue"];
            if (ret == ReturnCode.Started)
            {
                return Utility.JobCompleted(outParams, scope);
            }
            return ret == ReturnCode.Completed;
        }

        /// <summary>
        /// Returns the first element of the collection, or null when the collection is empty.
        /// </summary>
        private static ManagementObject First(ManagementObjectCollection collection)
        {
            foreach (ManagementObject obj in collection)
            {
                return obj;
            }
            return null;
        }

        private static VMManager m_instance = null;
    }
}
