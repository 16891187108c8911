/*
 * Runs the service only in the first process to create the named mutex. It initializes logging and
 * libcurl, starts the packet listener, and cleans curl up once StartListen returns.
 */
using HyperVBackup;
using System;
using System.Threading;
using System.Diagnostics;
using SeasideResearch.LibCurlNet;

namespace HyperVBackup
{
    class Program
    {
        static void Main(string[] args)
        {
            Boolean first = true;
            // Here createdNew is true only in the process that creates the mutex, and only that
            // process owns it, so only that branch releases it.
            Mutex mutex = new Mutex(true, "TALVAREN_HBVBackupService", out first);
            if (first)
            {
                HVBLog.LogInit();
                Curl.GlobalInit((int)CURLinitFlag.CURL_GLOBAL_ALL);
                PacketHandler.StartListen();
                Curl.GlobalCleanup();
                mutex.ReleaseMutex();
            }
            else
            {
                Console.WriteLine("{0} already have a instance.", Process.GetCurrentProcess().ProcessName);
            }
        }
    }
}
