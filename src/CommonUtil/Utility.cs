using System.Management;
using System.Threading;

namespace HyperVBackup.CommonUtil
{
    /// <summary>
    /// WMI helpers shared by the classes that drive the Hyper-V virtualization provider.
    /// </summary>
    static class Utility
    {
        // Msvm_ConcreteJob JobState values.
        private const ushort JobStarting = 3;
        private const ushort JobRunning = 4;
        private const ushort JobCompletedState = 7;

        /// <summary>
        /// The first instance of a service class, such as Msvm_VirtualSystemManagementService, or
        /// null when the provider has none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            return QueryFirst(scope, "SELECT * FROM " + serviceName);
        }

        /// <summary>
        /// The Msvm_ComputerSystem whose Name is vmid, or null when no machine has that id.
        /// </summary>
        public static ManagementObject GetTargetComputer(string vmid, ManagementScope scope)
        {
            return QueryFirst(scope, string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name='{0}'", vmid));
        }

        /// <summary>
        /// The first instance a WQL query finds, or null.
        /// </summary>
        public static ManagementObject QueryFirst(ManagementScope scope, string query)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            ManagementObject found = null;
            foreach (ManagementObject obj in searcher.Get())
            {
                found = obj;
                break;
            }
            searcher.Dispose();
            return found;
        }

        /// <summary>
        /// Waits for the job named in the Job out parameter of a method that returned Started, and
        /// tells whether it completed.
        /// </summary>
        public static bool JobCompleted(ManagementBaseObject outParams, ManagementScope scope)
        {
            string jobPath = (string)outParams["Job"];
            ManagementObject job = new ManagementObject(jobPath);
            while ((ushort)job["JobState"] == JobStarting || (ushort)job["JobState"] == JobRunning)
            {
                Thread.Sleep(1000);
                job = new ManagementObject(jobPath);
            }

            if ((ushort)job["JobState"] != JobCompletedState)
            {
                HVBLog.WriteLine(string.Format("Job failed, ErrorCode:{0}, ErrorDescription:{1}", job["ErrorCode"], job["ErrorDescription"]));
                return false;
            }
            return true;
        }
    }
}
