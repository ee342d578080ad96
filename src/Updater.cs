/*
 * Polls an update server and replaces the installed files when the published version string
 * differs from the local Version.txt. A thread repeats one update pass per minute until
 * stoprequested is set by Service1.OnStop. A pass downloads the zip package, kills the client and
 * service processes, extracts the package over the executable's folder and records the new
 * version. Every successful pass ends by starting the main service. A failed pass also tries to
 * start it and posts the error message to the server's log endpoint. The installer in Program
 * calls DoUpdate once directly.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Threading;
using System.Linq;

namespace BillSyncAutoUpdaterService
{
    public static class Updater
    {
        public static bool stoprequested = false;
        /// <summary>
        /// Names omit .exe, as GetProcessesByName expects; these processes are ended so that their
        /// files can be overwritten during extraction.
        /// </summary>
        private static string[] processesToKill = new string[] { "BillSyncConfig", "BillSyncFormClient", "BillSyncService" };
        /// <summary>
        /// The base address is read from UPDATE_SERVER once, when the type is initialized.
        /// </summary>
        private static string server = Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://updates.example";
        private static string errorLog = server + "/JobScheduler/LogError";

        public static void BeginStart()
        {
            var thread = new Thread(Start);
            thread.Start();
        }

        public static void Start()
        {
            while (!stoprequested)
            {
                try
                {
                    DoUpdate();
                }
                catch (Exception ex)
                {
                    // The inner try keeps a failure while restarting the service or logging from
                    // ending the polling thread.
                    try
                    {
                        ServiceHelper.StartService(ServiceHelper.billSync2ServiceName);
                        SendLog(ex.Message);
                    }
                    catch { }
                }
                // The one-minute wait also follows a failed pass, so retries happen at most once a
                // minute.
                Thread.Sleep(1000*60);
            }
            
        }

        public static void DoUpdate()
        {
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            var webClient = new WebClient();
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var targetPath = assemblyFolder + "/Update.zip";
            var path = server + "/Applications/BillSync";
            var packagePath = path + "/Update.zip";
            var currentVersionFile = assemblyFolder + "/Version.txt";
            var updateVersion = webClient.DownloadString(path + "/Version2.txt");
            // With no Version.txt, "0" is compared, so a first pass updates unless the server
            // publishes exactly "0". The comparison is exact, so whitespace or a trailing newline
            // counts as a difference.
            var currentVersion = "0";
            if (File.Exists(currentVersionFile))
            {
                currentVersion = File.ReadAllText(currentVersionFile);
            }
            if (updateVersion != currentVersion)
            {
                var data = webClient.DownloadData(packagePath);
                File.WriteAllBytes(targetPath, data);
                foreach (var process in processesToKill)
                {
                    var procs = Process.GetProcessesByName(process);
                    procs.ToList().ForEach(d =>
                    {
                        d.Kill();
                        // Waiting for exit lets the killed processes release their files before
                        // extraction starts.
                        d.WaitForExit();
                    });
                }
                using (var archive = ZipFile.OpenRead(targetPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        var entryPath = assemblyFolder + "/" + entry.FullName;
                        // Directory entries have an empty Name because their FullName ends in a
                        // slash, so they become folders; file entries overwrite existing files.
                        if (string.IsNullOrWhiteSpace(entry.Name))
                        {
                            Directory.CreateDirectory(entryPath);
                        }
                        else
                        {
                            entry.ExtractToFile(entryPath, true);
                        }
                    }
                }
                // The version is written last, so if download or extraction throws, the old
                // version stays and the next pass tries again.
                File.WriteAllText(currentVersionFile, updateVersion);
            }
            // This runs even when nothing changed, restarting the main service after the kill step
            // or any other stop.
            ServiceHelper.StartService(ServiceHelper.billSync2ServiceName);
        }

        private static void SendLog(string error)
        {
            NameValueCollection outgoingQueryString = new NameValueCollection();
            outgoingQueryString.Add("Error", error);
            try
            {
                // The error goes as a form field named Error; any upload failure is ignored.
                new WebClient().UploadValues(errorLog, "POST", outgoingQueryString);
            }
            catch
            {
            }
        }
    }
}
