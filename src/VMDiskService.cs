/*
 * Queries the Hyper-V Msvm_ImageManagementService over WMI about one virtual hard disk file. Each
 * public method looks up the service in the given scope, fills the method's in-parameters with the
 * disk path, invokes it and disposes the WMI objects before returning. GetHardDiskParent parses
 * the embedded CIM XML returned in Info: the private helpers each load that XML and pull one
 * PROPERTY value by XPath, giving parent path, maximum internal size and disk type.
 */
using System;
using System.Linq;
using System.Management;
using System.Xml;
using CommonUtil;
using HyperVBackup.CommonUtil;

namespace HyperVBackup {
    class VMDiskService {
        //Msvm_ImageManagementService---->GetVirtualHardDiskSettingData
        public static bool GetDiskInfo(ManagementScope scope, string path)
        {
            // Returns true when the call completes directly or through a job that finishes; the
            // SettingData text is only written to the log, never returned.
            ManagementObject imageMgtSvc = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
            ManagementBaseObject inParams = imageMgtSvc.GetMethodParameters("GetVirtualHardDiskSettingData");
            inParams["Path"] = path;
            ManagementBaseObject outParams = imageMgtSvc.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null);
            // A return value of Started means the call started a job; the job's result decides
            // success. Any other nonzero code is a failure.
            bool ret = true;
            if ((uint)outParams["ReturnValue"] == ReturnCode.Started) {
                if (Utility.JobCompleted(outParams, scope)) {
                    System.Console.WriteLine("GetVirtualHardDiskSettingData was successful.");
                }
                else {
                    System.Console.WriteLine("GetVirtualHardDiskSettingData was not successful.");
                    ret = false;
                }
            }
            else if ((uint)outParams["ReturnValue"] == ReturnCode.Completed) {
                string disk_settingdata_xml_str = outParams["SettingData"].ToString();
                HVBLog.WriteLine(String.Format("GetVirtualHardDiskSettingData ret. ReturnValue:{0}", disk_settingdata_xml_str));
            }
            else {
                HVBLog.WriteLine(String.Format("GetVirtualHardDiskSettingData failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]));
                ret = false;
            }
            outParams.Dispose();
            inParams.Dispose();
            imageMgtSvc.Dispose();
            return ret;
        }

        //Msvm_ImageManagementService---->GetVirtualHardDiskInfo
        public static bool GetHardDiskParent(ManagementScope scope, string path, out string parent, out long max_internal_size, out long disk_real_size)
        {
            // Returns true only when the disk reports a non-empty ParentPath, so a disk without a
            // parent returns false just like a failed call; the out values are set before the
            // call, so on failure callers get "", 0 and 0.
            ManagementObject imageMgtSvc = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
            ManagementBaseObject inParams = imageMgtSvc.GetMethodParameters("GetVirtualHardDiskInfo");
            inParams["Path"] = path;
            parent = "";
            max_internal_size = 0;
            disk_real_size = 0;
            int disk_type = 0;
            ManagementBaseObject outParams = imageMgtSvc.InvokeMethod("GetVirtualHardDiskInfo", inParams, null);
            if (outParams != null) {
                // Unlike GetDiskInfo, a Started return is not waited on here; only Completed reads
                // Info.
                if ((uint)outParams["ReturnValue"] == ReturnCode.Completed) {
                    string diskInfo = (string)outParams["Info"];
                    parent = FoundVHDParent(diskInfo); 
                    max_internal_size = FoundVHDMaxInternalSize(diskInfo);
                    disk_type = FoundVHDType(diskInfo);
                    HVBLog.WriteLine(String.Format("**************************************************"));
                    // disk_real_size copies max_internal_size for every type except 4, where it
                    // stays 0; for example MaxInternalSize 10737418240 with type 3 gives both outs
                    // 10737418240.
                    if (disk_type != 4) {
                        disk_real_size = max_internal_size;
                    }
                }
                else {
                    HVBLog.WriteLine(String.Format("GetVirtualHardDiskInfo failed. ReturnValue:{0}", (uint)outParams["ReturnValue"]));
                    HVBLog.WriteLine(String.Format("GetVirtualHardDiskInfo failed. path:{0}", path));
                }
            }
            else {
                HVBLog.WriteLine(String.Format("WMI failed"));
            }
            inParams.Dispose();
            if (outParams != null) {
                outParams.Dispose();
            }
            imageMgtSvc.Dispose();
            if (parent.Length > 0) {
                return true;
            }
            return false;
        }

        private static string GetPropertyValue(string propertyName, XmlDocument doc) {
            string result = "";
            string selectString = string.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propertyName);

            XmlNode node = doc.SelectSingleNode(selectString);
            if (node == null) {
                if (propertyName != "ParentPath") {
                    throw new System.Exception("GetVirtualHardDiskInfo returned an invalid CIM_XML instance");
                }
            }
            else {
                HVBLog.WriteLine(String.Format("{0}:{1}", propertyName, node.Value));
                result = node.Value;
            }
            return result;
        }

        /// <summary>
        /// Each helper parses the full XML string again, so one GetHardDiskParent call parses it
        /// three times; a malformed string makes LoadXml throw.
        /// </summary>
        private static string FoundVHDParent(string diskInfo) {
            XmlDocument VHDInfoXML = new XmlDocument();
            VHDInfoXML.LoadXml(diskInfo);
            return GetPropertyValue("ParentPath", VHDInfoXML);
        }
        private static int FoundVHDType(string diskInfo) {
            XmlDocument VHDInfoXML = new XmlDocument();
            VHDInfoXML.LoadXml(diskInfo);

            string disk_type_str = GetPropertyValue("Type", VHDInfoXML);
            int disk_type = 0;
            // A missing or non-numeric Type is not turned into 0: GetPropertyValue or this check
            // throws, and the exception leaves GetHardDiskParent.
            if (!int.TryParse(disk_type_str, out disk_type)) {
                throw new System.Exception("TryParse int from string disk_type_str is failed");
            }
            return disk_type;
        }
        private static long FoundVHDMaxInternalSize(string diskInfo) {
            XmlDocument VHDInfoXML = new XmlDocument();
            VHDInfoXML.LoadXml(diskInfo);

            string max_internal_size_str = GetPropertyValue("MaxInternalSize", VHDInfoXML);
            long max_internal_size = 0;
            if (!long.TryParse(max_internal_size_str, out max_internal_size)) {
                throw new System.Exception("TryParse ulong from string max_internal_size_str is failed");
            }
            return max_internal_size;
        }
    }
}
