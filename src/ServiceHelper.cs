/*
 * Helpers that query, start and register Windows services by name. Existence is checked by
 * enumerating all installed services before any ServiceController is used on a name. Registration
 * runs sc.exe as a hidden child process and turns a nonzero exit code into an exception. The two
 * service-name fields are shared with Program and Updater.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;

namespace BillSyncAutoUpdaterService
{
    public static class ServiceHelper
    {
        public static string billSync2ServiceName = "BillSync2";
        public static string billSync2UpdaterServiceName = "BillSync2Updater";

        public static bool IsServiceStarted(string serviceName)
        {
            // Checking first avoids a ServiceController exception when the status of an unknown
            // name is read.
            if (!Exists(serviceName))
                return false;
            using (var sc = new ServiceController(serviceName))
                return sc != null && sc.Status == ServiceControllerStatus.Running;
        }

        public static bool Exists(string serviceName)
        {
            // The name comparison is ordinal and case-sensitive.
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        public static void InstallService(string serviceName, string binPath)
        {
            if (!Exists(serviceName))
            {
                // delayed-auto makes the service start automatically some time after boot; the
                // explicit start that follows runs it now. If create fails, StartProcess throws
                // and start is not attempted.
                StartProcess("sc.exe",string.Format("create {0} binpath=\"{1}\" start=delayed-auto", serviceName, binPath));
                StartProcess("sc.exe",string.Format("start {0}", serviceName));
            }
        }

        public static void StartService(string serviceName)
        {
            if (Exists(serviceName))
            {
                using (var sc = new ServiceController(serviceName))
                {
                    // Only a Stopped service is started; one that is running or in a pending state
                    // is left as it is.
                    if (sc != null && sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        try
                        {
                            // A timeout or failure while waiting is swallowed, so callers continue
                            // even if the service has not reached Running within the minute.
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        private static void StartProcess(string exe, string argument)
        {
            var startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.Arguments = argument;
            startInfo.FileName = exe;
            var process = Process.Start(startInfo);
            // The wait is synchronous; the exception message names the exit code and suggests net
            // helpmsg with that code to get Windows' text for it.
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("An error occured in sc.exe with error code " + process.ExitCode + " . Execute net helpmsg " + process.ExitCode);
            }
        }
    }
}
