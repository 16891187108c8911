/*
 * Plain record of four public fields, three strings and one bool, with no behavior.
 */
namespace HyperVBackup
{
    class Nic
    {
        public string mac;
        public bool   staticmacaddress;
        public string elementname;
        public string connection;
    }
}
