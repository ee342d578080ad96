// Stand-in for the update server that Updater polls, which is not reachable here.
// `mono UpdateServer.exe PORT FOLDER` listens on http://127.0.0.1:PORT/ only: a GET under the package
// folder answers the file of that name in FOLDER, and the field Error of a POST to the error log is
// appended as a line to FOLDER/LogError.txt and printed.
using System;
using System.IO;
using System.Net;
using System.Web;

internal static class UpdateServer
{
    private const string packageFolder = "/Applications/BillSync/";
    private const string errorLog = "/JobScheduler/LogError";

    private static void Main(string[] args)
    {
        var folder = args[1];
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/, serving " + folder);
        while (true)
        {
            var context = listener.GetContext();
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var file = path.StartsWith(packageFolder) ? Path.Combine(folder, path.Substring(packageFolder.Length)) : null;
            if (request.HttpMethod == "POST" && path == errorLog)
            {
                var error = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd())["Error"];
                File.AppendAllText(Path.Combine(folder, "LogError.txt"), error + Environment.NewLine);
                Console.WriteLine(error);
            }
            else if (request.HttpMethod == "GET" && File.Exists(file))
            {
                var data = File.ReadAllBytes(file);
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
