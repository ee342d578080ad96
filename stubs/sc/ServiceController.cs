// Stand-in for the Windows service control manager, which Mono does not have: the sc.exe verbs and
// the System.ServiceProcess types that ServiceHelper calls. A service is recorded as NAME.service,
// holding its binary's path, in this exe's folder; it runs under mono-service with its pid in NAME.lock there.
extern alias mono;

using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    // Mono's own ServiceBase, so that mono-service hosts the services declared on it
    public class ServiceBase : mono::System.ServiceProcess.ServiceBase { }

    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController : IDisposable
    {
        private static readonly string folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    var pid = int.Parse(File.ReadAllText(FilePath(ServiceName, ".lock")));
                    return Process.GetProcessById(pid).HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                }
                catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(folder, "*.service").Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray();
        }

        public void Start()
        {
            var code = Sc.Start(ServiceName);
            if (code != 0)
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": error " + code);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                }
                Thread.Sleep(100);
            }
        }

        // holds no handle: each call reads the records afresh
        public void Dispose()
        {
        }

        internal static string FilePath(string name, string extension)
        {
            return Path.Combine(folder, name + extension);
        }
    }

    // sc.exe create NAME binpath=PATH start=...  |  sc.exe start NAME; 87: invalid parameter
    internal static class Sc
    {
        // an exit code keeps only its low 8 bits off Windows, so a failure prints its whole code too
        private static int Main(string[] args)
        {
            var code = args.Length < 2 ? 87 : args[0] == "create" ? Create(args[1], args) : args[0] == "start" ? Start(args[1]) : 87;
            if (code != 0)
                Console.Error.WriteLine("[SC] " + string.Join(" ", args) + " FAILED " + code);
            return code;
        }

        private static int Create(string name, string[] args)
        {
            var record = ServiceController.FilePath(name, ".service");
            if (File.Exists(record))
                return 1073; // the service exists already
            File.WriteAllText(record, args.First(a => a.StartsWith("binpath=")).Substring("binpath=".Length));
            return 0;
        }

        internal static int Start(string name)
        {
            var record = ServiceController.FilePath(name, ".service");
            if (!File.Exists(record))
                return 1060; // no such service
            var binPath = File.ReadAllText(record).Replace('\\', '/');
            if (!File.Exists(binPath))
                return 2; // its file is not there
            var service = new ServiceController(name);
            if (service.Status == ServiceControllerStatus.Running)
                return 1056; // it runs already
            // a lock file left by a killed service: mono-service does not start beside one
            var lockFile = ServiceController.FilePath(name, ".lock");
            File.Delete(lockFile);
            Process.Start("mono-service", "-l:" + lockFile + " \"" + binPath + "\"").WaitForExit();
            try
            {
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                return 0;
            }
            catch (TimeoutException)
            {
                return 1053; // the service did not answer in time
            }
        }
    }
}
