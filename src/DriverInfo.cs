/*
 * Plain record pairing a type and address with a DiskInfo list that starts null.
 */
using System.Collections.Generic;

namespace HyperVBackup
{
    class DriverInfo
    {
        public int type;
        public int address;
        public List<DiskInfo> disksInfo;
    }
}
