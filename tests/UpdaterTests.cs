/*
 * Runs the updater against a local HTTP server that answers GETs with files from a temp folder and
 * appends posted errors to LogError.txt there. The fixture starts the server once for the class
 * and names it in UPDATE_SERVER. Each test writes what it needs into server.Folder, and the second
 * deletes the Version2.txt that the first wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BillSyncAutoUpdaterService.Tests
{
    // the stand-in update server on a free loopback port, named in UPDATE_SERVER before Updater is used
    public class UpdateServerFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public UpdateServerFixture()
        {
            Directory.CreateDirectory(Folder);
            // Binding to port 0 lets the OS pick a free loopback port, which is read and then
            // released for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(Path.GetDirectoryName(typeof(UpdateServerFixture).Assembly.Location), "UpdateServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", exe + " " + port + " " + Folder) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its Listening line, so no request is made before it
            // listens.
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("UPDATE_SERVER", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            server.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class UpdaterTests : IClassFixture<UpdateServerFixture>
    {
        private static readonly string folder = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
        private readonly UpdateServerFixture server;

        public UpdaterTests(UpdateServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void DoUpdateUnpacksANewVersionBesideTheExeOnce()
        {
            // A fresh GUID as the version differs from any Version.txt left beside the exe by an
            // earlier run.
            var version = Guid.NewGuid().ToString();
            File.WriteAllText(Path.Combine(server.Folder, "Version2.txt"), version);
            using (var zip = ZipFile.Open(Path.Combine(server.Folder, "Update.zip"), ZipArchiveMode.Create))
            {
                Write(zip, "update-file.txt", version);
                // A name ending in a slash is a directory entry, so the unpacking must handle
                // folders too.
                zip.CreateEntry("update-folder/");
                Write(zip, "update-folder/inner.txt", "inner");
            }

            Updater.DoUpdate();
            Assert.Equal(version, File.ReadAllText(Path.Combine(folder, "update-file.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(folder, "update-folder", "inner.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "Update.zip")));
            Assert.Equal(version, File.ReadAllText(Path.Combine(folder, "Version.txt")));

            File.Delete(Path.Combine(folder, "update-file.txt"));
            // With Version.txt now matching the served version, this pass is expected not to
            // unpack again.
            Updater.DoUpdate();
            Assert.False(File.Exists(Path.Combine(folder, "update-file.txt")));
        }

        [Fact]
        public void AFailedPassPostsItsErrorAndStopRequestedEndsTheLoop()
        {
            File.Delete(Path.Combine(server.Folder, "Version2.txt"));
            var log = Path.Combine(server.Folder, "LogError.txt");
            Updater.BeginStart();
            // Waits up to 30 s (300 × 100 ms) for the first error POST to create the log.
            for (var i = 0; i < 300 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Assert.Contains("(404) Not Found", File.ReadAllText(log));

            Updater.stoprequested = true;
            // After 70 s, a single log line shows that no pass posted again once the flag was set.
            Thread.Sleep(TimeSpan.FromSeconds(70));
            Assert.Single(File.ReadAllLines(log));
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            // Disposing the writer closes the entry stream, which in Create mode must happen
            // before the next CreateEntry.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }
    }
}
