/*
 * Launches, finds and stops EscalaProcessSystem worker processes on the local machine. Start runs
 * the executable from the application's base directory with the server name, system name and a
 * command line. GetRunningPid later finds workers by matching that command line against each
 * process's command line, read through WMI. KillPid ends a worker by its id. Start and KillPid
 * each pause two seconds after acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Management;
namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure.Service
{
    using Process = System.Diagnostics.Process;
    class EscalaProcessSystemService
    {
        string _systemName;
        string _systemServerName;
        public EscalaProcessSystemService(string systemServerName, string systemName)
        {
            _systemName = systemName;
            _systemServerName = systemServerName;
        }
        private string GetCommandLineByPid(int pid)
        {
            using (var searcher = new ManagementObjectSearcher(string.Format("SELECT CommandLine FROM Win32_Process WHERE ProcessId = {0}", pid)))
            {
                using (ManagementObjectCollection moc = searcher.Get())
                {
                    // The query filters on one process id, so it yields at most one row. No row,
                    // or an unreadable command line, gives null here.
                    return moc.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
                }
            }
        }
        /// <summary>
        /// Substring match of commandLine and the space that Start writes after it, so a line that
        /// is the start of another's (schedule 1 and 10) does not match its workers. An empty
        /// commandLine matches every worker whose command line can be read.
        /// </summary>
        public IEnumerable<int> GetRunningPid(string commandLine)
        {
            Process[] eps = Process.GetProcessesByName("EscalaProcessSystem");
            if (eps == null)
            {
                return new int[] { };
            }
            List<int> result = new List<int>();
            foreach (Process current in eps)
            {
                // A null command line makes Contains throw. So does a worker that exits during the
                // loop. Either way the empty catch skips that process.
                try
                {
                    if (!current.HasExited)
                   {
                        if (GetCommandLineByPid(current.Id).Contains(commandLine + " "))
                        {
                            result.Add(current.Id);
                        }
                    }
                }
                catch
                {
                }
            }
            return result.ToArray();
        }
        public void KillPid(int pid)
        {
            Process ep = Process.GetProcessById(pid);
            if (ep != null)
            {
                try
                {
                    if (!ep.HasExited)
                    {
                        ep.Kill();
                    }
                }
                catch
                {
                }
                // The two-second pause runs even when the kill attempt threw or the process had
                // already exited.
                Thread.Sleep(2000);
            }
        }
        public void Start(string commandLine)
        {
            string processSystemPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EscalaProcessSystem.exe");
            // The argument order is server name, system name, the splash switch, the caller's
            // command line, then the user switch.
            Process ep = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = processSystemPath,
                    Arguments = this._systemServerName + " " + this._systemName + " /NOSPLASH " + commandLine + " /usuario:system"
                }
            };
            ep.Start();
            Thread.Sleep(2000);
        }
    }
}
