/*
 * Plain data record for one disk: public fields only, with no constructor, logic or validation.
 */
namespace HyperVBackup
{
    class DiskInfo
    {
        public int type;
        public int address;
        public string name;
        public string path;
        public long size;
        public bool tail;
        public long controller_type;
        public long max_internal_size;
    }
}
