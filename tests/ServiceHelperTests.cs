/*
 * Checks ServiceHelper against the sc.exe records and lock files kept in the updater's folder:
 * installing registers NAME.service and starts the exe under mono-service, a failing start still
 * leaves the name registered, and a killed service can be started again. Each test uses a fresh
 * GUID name and deletes its records in finally, so a rerun finds none of them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Xunit;

// the updater's folder, with the stand-in sc.exe's records and lock files, is shared
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BillSyncAutoUpdaterService.Tests
{
    public class ServiceHelperTests
    {
        private static readonly string folder = Path.GetDirectoryName(typeof(ServiceHelper).Assembly.Location);

        [Fact]
        public void InstallServiceRegistersAndStartsTheUpdaterAndStartServiceStartsItAgain()
        {
            var name = "Updater" + Guid.NewGuid().ToString("N");
            try
            {
                // The backslash path is turned into a slash path by Sc.Start before it checks that
                // the file exists.
                ServiceHelper.InstallService(name, folder + "\\BillSyncAutoUpdaterService.exe");
                Assert.True(ServiceHelper.Exists(name));
                Assert.True(ServiceHelper.IsServiceStarted(name));

                Stop(name);
                Assert.False(ServiceHelper.IsServiceStarted(name));
                ServiceHelper.StartService(name);
                Assert.True(ServiceHelper.IsServiceStarted(name));
            }
            finally
            {
                Stop(name);
                File.Delete(Path.Combine(folder, name + ".service"));
                File.Delete(Path.Combine(folder, name + ".lock"));
            }
        }

        [Fact]
        public void InstallServiceThrowsTheCodeOfAFailingScExeAndSkipsAKnownName()
        {
            var name = "Missing" + Guid.NewGuid().ToString("N");
            var binPath = folder + "\\NoSuchService.exe";
            try
            {
                // sc.exe create writes the record before start finds no file at the binary path
                // and returns 2, so the call throws although the name is now registered.
                var ex = Assert.Throws<Exception>(() => ServiceHelper.InstallService(name, binPath));
                Assert.Contains("error code 2 ", ex.Message);
                Assert.True(ServiceHelper.Exists(name));
                // A second install of the now-known name must return without throwing.
                ServiceHelper.InstallService(name, binPath);
            }
            finally
            {
                File.Delete(Path.Combine(folder, name + ".service"));
            }
        }

        private static void Stop(string name)
        {
            if (ServiceHelper.IsServiceStarted(name))
            {
                // Killing the pid in NAME.lock leaves the lock file behind, and Sc.Start deletes
                // it before starting again; the wait ends once that pid has exited.
                Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, name + ".lock")))).Kill();
                new ServiceController(name).WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
        }
    }
}
