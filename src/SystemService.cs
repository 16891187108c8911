/*
 * Holds one shared WMI scope for the root\virtualization namespace of a local or remote host;
 * InitSystemService must run before GetManagementScope returns anything but null.
 */
using System.Management;

namespace HyperVBackup
{
    class SystemService
    {
        private string m_hostIP;
        private string m_userName;
        private string m_passWord;
        private ManagementScope m_scope;
        
        private SystemService()
        {

        }

        /// <summary>
        /// Creates the single instance on the first call and returns that same instance on every
        /// later call.
        /// </summary>
        public static SystemService GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new SystemService();

            }

            return m_instance;
        }

        public bool InitSystemService(string hostIP, string userName, string password)
        {
            m_hostIP = hostIP;
            m_userName = userName;
            m_passWord = password;

            ConnectionOptions options = new ConnectionOptions();
            options.Username = userName;
            options.Password = password;

            // A null host connects to localhost without the supplied credentials; any other host
            // passes them through the options.
            if (hostIP == null)
            {
                m_scope = new ManagementScope(this.GetWMIScope("localhost"));
            }
            else
            {
                m_scope = new ManagementScope(this.GetWMIScope(hostIP), options);
            }

            return m_scope != null;
        }

        public ManagementScope GetManagementScope()
        {
            return this.m_scope;
        }

        /// <summary>
        /// For example, host "server1" yields \\server1\root\virtualization.
        /// </summary>
        private string GetWMIScope(string host = "localhost")
        {
            string WMIScope = @"\\{0}\root\virtualization";
            return string.Format(WMIScope, host);

        }

        private static SystemService m_instance = null;
    }
}
