/*
 * Runs either as a Windows service host or as an interactive installer, depending on how the
 * process was started. As a service it hands control to Service1. Run interactively from outside
 * the fixed install folder, it copies its own executable there and launches that copy, which then
 * takes the install branch. In the install folder it runs one update pass, registers the updater
 * and main services through ServiceHelper, creates a desktop shortcut and starts the form client.
 * Any failure in the interactive path is printed, and the console waits for a key.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IWshRuntimeLibrary;
using System.ServiceProcess;
using System.Reflection;

namespace BillSyncAutoUpdaterService
{
    internal static class Program
    {
        static void Main()
        {
            // UserInteractive is false when the service control manager starts the process, so
            // that case hosts the service instead of installing.
            if (!Environment.UserInteractive)
            {
                // Load the ServiceBase-Class 
                ServiceBase[] servicesToRun;
                // Fill the array (in this case contains just one service)
                servicesToRun = new ServiceBase[]
                {
                    new Service1()
                };
                // ServiceBase.Run blocks until the hosted service stops.
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                try
                {
                    const string expectedPath = @"c:\Program Files (x86)\Billit\BillSync";
                    // Both sides are lowered because Windows paths are case-insensitive; this
                    // relies on AssemblyDirectory using backslashes, as expectedPath does.
                    if (AssemblyDirectory.ToLower() != expectedPath.ToLower())
                    {
                        Console.WriteLine("Installing to " + expectedPath);
                        var targetPath = expectedPath + "\\" + AssemblyFileName();
                        System.IO.Directory.CreateDirectory(expectedPath);
                        // Overwriting lets a rerun of the installer replace an older copy already
                        // in the install folder.
                        System.IO.File.Copy(AssemblyFilePath(), targetPath, true);
                        Thread.Sleep(1000);
                        // The launched copy re-enters Main from the install folder and takes the
                        // else branch, while this process simply returns and exits.
                        System.Diagnostics.Process.Start(targetPath);
                    }
                    else
                    {
                        // Updating first puts the service executables and the client into the
                        // folder before the services are registered against those paths.
                        Updater.DoUpdate();
                        Console.WriteLine("installing " + ServiceHelper.billSync2UpdaterServiceName);
                        // InstallService does nothing for a name that already exists, so rerunning
                        // the installer does not fail on registered services.
                        ServiceHelper.InstallService(ServiceHelper.billSync2UpdaterServiceName, AssemblyDirectory + "\\BillSyncAutoUpdaterService.exe");
                        Console.WriteLine("installing " + ServiceHelper.billSync2ServiceName);
                        ServiceHelper.InstallService(ServiceHelper.billSync2ServiceName, AssemblyDirectory + "\\BillSyncService.exe");
                        Console.WriteLine("Creating desktop shortcut");
                        CreateShortcut(AssemblyDirectory + "\\BillSyncFormClient.exe");
                        Process.Start(AssemblyDirectory + "\\BillSyncFormClient.exe");
                    }
                  
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Console.WriteLine("press any key to exit");
                    Console.ReadKey();
                }
            }
        }

        /// <summary>
        /// The desktop folder is looked up through WSH; SpecialFolders.Item takes its key by ref as
        /// an object, hence the boxed string.
        /// </summary>
        private static void CreateShortcut(string fileName)
        {
            object shDesktop = "Desktop";
            WshShell shell = new WshShell();
            string shortcutAddress = (string)shell.SpecialFolders.Item(ref shDesktop) + "\\BillSync.lnk";
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutAddress);
            shortcut.Description = "BillSync";
            shortcut.IconLocation = AssemblyDirectory + "\\b1_oDg_12.ico";
            shortcut.TargetPath = fileName;
            shortcut.Save();
        }

        public static string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(AssemblyFilePath());
            }
        }

        private static string AssemblyFileName()
        {
            return Path.GetFileName(AssemblyFilePath());
        }

        private static string AssemblyFilePath()
        {
            var codeBase = Assembly.GetExecutingAssembly().CodeBase;
            var codeBaseUri = new UriBuilder(codeBase);
            return Uri.UnescapeDataString(codeBaseUri.Path);
        }
    }
}
