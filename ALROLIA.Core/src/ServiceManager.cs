/*
 * Queries and changes the install state of one Windows service by its fixed name. The status
 * checks open a ServiceController and treat any exception, such as a missing service, as not
 * installed or not running. Install and uninstall start the service executable with a command-line
 * switch through the shell's runas verb, which raises a UAC prompt, and wait up to 30 seconds for
 * it to finish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ALROLIA.Core
{
    public static class ServiceManager
    {
        /// <summary>
        /// Both status checks look the service up by this exact name.
        /// </summary>
        public const string ServiceName = "ALROLIARemoteDesktop";

        public static bool IsInstalled()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                // Reading Status forces the lookup. It throws when no such service exists, which
                // lands in the catch.
                _ = sc.Status;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsRunning()
        {
            try
            {
                using var sc = new ServiceController(ServiceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Installs the Windows service by running the service executable with --install
        /// under an elevated (UAC) context. Blocks until the elevated process exits.
        /// Returns true on success.
        /// </summary>
        public static bool InstallElevated()
        {
            return RunElevated("--install");
        }

        public static bool UninstallElevated()
        {
            return RunElevated("--uninstall");
        }

        /// <summary>
        /// Returns false if the executable is not found, if the UAC prompt is declined
        /// (Process.Start throws), or if the process exits with a non-zero code.
        /// </summary>
        private static bool RunElevated(string arg)
        {
            string? serviceExe = FindServiceExe();
            if (serviceExe == null) return false;

            try
            {
                var psi = new ProcessStartInfo(serviceExe, arg)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var proc = Process.Start(psi);
                if (proc == null) return false;
                proc.WaitForExit(30000);
                // If the process is still running after 30 seconds, ExitCode throws, so the catch
                // returns false.
                return proc.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Locates the ALROLIA.Service executable, which ships alongside the GUI.
        /// </summary>
        public static string? FindServiceExe()
        {
            // Candidates are tried in order: beside the app, a service subfolder, then the Debug
            // and Release build outputs four levels up. The first existing file wins, and null
            // means none was found.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "ALROLIA.Service.exe"),
                Path.Combine(baseDir, "service", "ALROLIA.Service.exe"),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\ALROLIA.Service\bin\Debug\net8.0-windows\ALROLIA.Service.exe")),
                Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\ALROLIA.Service\bin\Release\net8.0-windows\ALROLIA.Service.exe")),
            };
            foreach (var c in candidates)
                if (File.Exists(c)) return c;
            return null;
        }
    }
}
