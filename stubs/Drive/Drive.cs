// Stand-in for the drive serial number reader (ConsoleApplication3.Drive): answers the serial
// number that the WMI stand-in's host file (HyperVHost.xml) gives a logical disk, in place of
// asking the device.
using System.Management;

namespace ConsoleApplication3
{
    public class Drive
    {
        public string SerialNumber { get; private set; }

        /// <summary>
        /// letter is a drive letter, with or without its colon.
        /// </summary>
        public static Drive GetDrive(string letter)
        {
            Drive drive = new Drive { SerialNumber = "" };
            string query = string.Format("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE Name='{0}:'", letter.TrimEnd(':'));
            foreach (ManagementObject disk in new ManagementObjectSearcher(query).Get())
                drive.SerialNumber = (string)disk["VolumeSerialNumber"];
            return drive;
        }
    }
}
