/*
 * Plain record of one VM; the constructor creates all three lists empty, so unlike DriverInfo's
 * list they start non-null.
 */
using System.Collections.Generic;

namespace HyperVBackup
{
    class VMInfo
    {
        public string name;
        public string uuid;
        public int memSize;
        public int cpuNum;
        public List<DiskInfo> disksInfo;
        public List<DiskInfo> fulldisksInfo;
        public List<Nic> nicInfo;
        public VMInfo()
        {
            disksInfo = new List<DiskInfo>();
            fulldisksInfo = new List<DiskInfo>();
            nicInfo = new List<Nic>();
        }
    }
}
