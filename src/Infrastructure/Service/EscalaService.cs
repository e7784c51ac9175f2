/*
 * Runs Escala.exe from the application's base directory as a child process, passing the server
 * name, system name and given command line. It treats exit code zero as success.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Dorbera.Tecnologia.EscalaSwarm.Infrastructure.Service
{
    class EscalaService
    {
        private string _systemName;
        private string _systemServerName;

        public EscalaService(string systemServerName, string systemName)
        {
            _systemName = systemName;
            _systemServerName = systemServerName;
        }

        public bool Execute(string commandLine)
        {
            var pathEscala = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Escala.exe");
            using (var process = new System.Diagnostics.Process())
            {
                process.StartInfo = new ProcessStartInfo()
                {
                    FileName = pathEscala,
                    Arguments = _systemServerName + " " + _systemName + " " + commandLine
                };
                process.Start();
                // Blocks with no timeout, so Execute returns only after Escala.exe exits.
                process.WaitForExit();

                return process.ExitCode == 0;
            }
        }
    }
}
