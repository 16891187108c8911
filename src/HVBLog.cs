using System;
using System.Runtime.Remoting;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace HyperVBackup
{
    public class HVBLog
    {
        static private string s_strLOGdir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "LOG";
        /// <summary>
        /// Created signaled, so it works as a mutex. The first writer passes and each Set lets
        /// exactly one waiting thread append to the log.
        /// </summary>
        static private System.Threading.AutoResetEvent s_LogWriteEvent = new System.Threading.AutoResetEvent(true);
        public static void LogInit()
        {
            if (!Directory.Exists(s_strLOGdir))
                Directory.CreateDirectory(s_strLOGdir);
        }

        /// <summary>
        /// Prefixes the managed thread id and time, writes to the daily file, and echoes the same
        /// text to the console.
        /// </summary>
        public static void WriteLine(string error)
        {
            string header = "[thread" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "][";
            header += DateTime.Now.ToString() + "] ";
            error = header + error;
            s_LogWriteEvent.WaitOne();
            try
            {
                Console.WriteLine(Write(error, null));
            }
            catch (Exception)
            {
                // The daily file could not be appended to; the line still goes to the console.
                Console.WriteLine(error);
            }
            finally
            {
                s_LogWriteEvent.Set();
            }
        }

        // This method writes the given exception info to the log file
        private static string Write(string error, Exception ex)
        {
            string errMsg = DateTime.Now.ToString() + " " + error + System.Environment.NewLine;

            // if there is an exception, 
            // then attach exception info with 'error'
            if (ex != null)
                error += ex.ToString() + System.Environment.NewLine;

            /* Log File Location x(Note: Log files will be created daily)*/
            string filePath = s_strLOGdir + "\\log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            File.AppendAllText(filePath, errMsg);

            return errMsg;
        }
    }


}
