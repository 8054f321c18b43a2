using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using PelsaRel.Models;
using Xunit;

namespace PelsaRel.Tests
{
    /// <summary>
    /// Starts the stand-ins once for the whole run, points Application.config at them and
    /// registers this server (J1's start), since the library keeps its controllers as singletons.
    /// </summary>
    public class Stubs : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new folder name per fixture instance keeps runs from reading each other's state files.
        /// </summary>
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "pelsarel-tests-" + Guid.NewGuid().ToString("N"));
        public string ApiUrl { get; }
        public string SqlServer { get; }
        private readonly int apiPort;
        private Process api;
        private readonly Process sql;

        public Stubs()
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "api"));
            // The port is kept in a field because StartApi reuses it on every restart, so ApiUrl
            // and Application.config stay valid.
            apiPort = FreePort();
            ApiUrl = "http://127.0.0.1:" + apiPort;
            StartApi();
            var sqlPort = FreePort();
            SqlServer = "127.0.0.1," + sqlPort;
            sql = Start(Path.Combine(Root, "stubs", "SqlServer", "bin", "Debug", "net48", "SqlServer.exe"), sqlPort + " \"" + Path.Combine(DataFolder, "sql") + "\" Express");
            WaitForPort(sqlPort);
            Sql("master", "CREATE DATABASE loja");
            // Unidades is seeded with codes 2 and 1, in that order.
            Sql("loja", "CREATE TABLE Unidades (CodUnidade INT); INSERT INTO Unidades VALUES (2); INSERT INTO Unidades VALUES (1)");
            // Putting the WinTools folder first on PATH makes it win over any same-named tools
            // already on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "WinTools", "bin", "tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("WINTOOLS_STATE", Path.Combine(DataFolder, "wintools.json"));
            // The config is written before the first ApplicationController.Instancia call below,
            // which comes last in this constructor.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.config"),
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"api_url\" value=\"{ApiUrl}\" /><add key=\"b2_url\" value=\"{ApiUrl}\" /></appSettings></configuration>");
            // There is one file and its name lacks "Version", so Publish stores it as the plain
            // file "CertificadoSSL-sollanix.net.pfx" rather than as a zip.
            Publish("CertificadoSSL", "A1B2C3D4E5F60718293A4B5C6D7E8F9012345678", ("sollanix.net.pfx", "pfx"));
            // Each listed runtime's registry key gets Version "8.0.10".
            foreach (var runtime in new Runtime[] { new RuntimeNet8(), new HostingBundle5(), new HostingBundle6(), new HostingBundle7() })
                Microsoft.Win32.Registry.LocalMachine.CreateSubKey(runtime.RegistryPath).SetValue("Version", "8.0.10");
            ApplicationController.Instancia.SaveServer(new DataBase(SqlServer, "loja", "sa", "senha", new[] { 1, 2 }));
        }

        private void StartApi()
        {
            api = Start(Path.Combine(Root, "stubs", "ApiServer", "bin", "Debug", "net48", "ApiServer.exe"), apiPort + " \"" + Path.Combine(DataFolder, "api") + "\"");
            WaitForPort(apiPort);
        }

        /// <summary>Runs a check with the API stand-in stopped, then starts it again from its saved state.</summary>
        public T WithApiStopped<T>(Func<T> check)
        {
            // Waiting for exit before running the check means the port is closed while check runs.
            api.Kill();
            api.WaitForExit();
            try { return check(); }
            finally { StartApi(); }
        }

        /// <summary>
        /// Opens a new connection per call as sa, and returns ExecuteScalar's result: the first
        /// column of the first row, or null when there are no rows.
        /// </summary>
        public object Sql(string database, string text)
        {
            using var connection = new System.Data.SqlClient.SqlConnection($"Data Source={SqlServer};Initial Catalog={database};User ID=sa;Password=senha");
            connection.Open();
            return new System.Data.SqlClient.SqlCommand(text, connection).ExecuteScalar();
        }

        /// <summary>Runs a job that reports through a finish callback and waits for its result.</summary>
        public static bool Run(Action<Action<bool, string>> job)
        {
            // TrySetResult keeps only the first callback; later calls are ignored. The message is
            // discarded.
            var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
            job((ok, message) => done.TrySetResult(ok));
            // Returns false if no callback arrives within 30 seconds, otherwise the reported ok
            // flag.
            return done.Task.Wait(30000) && done.Task.Result;
        }

        /// <summary>A new Windows-style folder path under the data folder, e.g. "...\sites\Mobile10ab12cd".</summary>
        public string Folder(string area, string name) => DataFolder + "\\" + area + "\\" + name + Guid.NewGuid().ToString("N").Substring(0, 6);

        public JObject State() => JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "api", "state.json")));

        /// <summary>
        /// Reads the first entry of the "servers" array in the API state file.
        /// </summary>
        public JObject ServerState() => (JObject)State()["servers"][0];

        public JObject Tools() => JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "wintools.json")));

        /// <summary>The agent's log of today (Logs/yyyyMMdd.txt), read while the agent may still write it.</summary>
        public static string TodaysLog()
        {
            // GetDirectoryName drops BaseDirectory's trailing separator, so Logs sits inside the
            // base directory. FileShare.ReadWrite lets the file open while another writer holds
            // it.
            using var stream = new FileStream(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Logs", DateTime.Now.ToString("yyyyMMdd") + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Publishes a package in the API stand-in's catalog: a zip of the given files, or the one
        /// file itself when its name does not end in a folder-less zip (certificates, setups).
        /// </summary>
        public void Publish(string projectId, string version, params (string Name, string Content)[] files)
        {
            var folder = Path.Combine(DataFolder, "api");
            var package = projectId + "-" + version + ".zip";
            // For example, ("Version.txt", "1") gives "proj-1.0.zip", while a single "setup.exe"
            // gives "proj-setup.exe", stored unzipped.
            if (files.Length == 1 && !files[0].Name.Contains("Version"))
                package = projectId + "-" + files[0].Name;
            // File.Delete does nothing when the file is absent, so republishing the same version
            // replaces it.
            File.Delete(Path.Combine(folder, package));
            if (package.EndsWith(".zip"))
                using (var zip = ZipFile.Open(Path.Combine(folder, package), ZipArchiveMode.Create))
                    foreach (var file in files)
                        using (var writer = new StreamWriter(zip.CreateEntry(file.Name).Open()))
                            writer.Write(file.Content);
            else
                File.WriteAllText(Path.Combine(folder, package), files[0].Content);

            var catalogFile = Path.Combine(folder, "catalog.json");
            var catalog = File.Exists(catalogFile) ? JArray.Parse(File.ReadAllText(catalogFile)) : new JArray();
            // Existing entries for this project are removed, so the catalog holds at most one
            // entry per projectId and the latest Publish wins.
            catalog.Where(e => (string)e["projectId"] == projectId).ToList().ForEach(e => e.Remove());
            catalog.Add(new JObject { ["projectId"] = projectId, ["version"] = version, ["file"] = package });
            File.WriteAllText(catalogFile, catalog.ToString());
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Start(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static void WaitForPort(int port)
        {
            // Polls up to 100 times, 100 ms apart (about 10 seconds). It returns at the first
            // successful connect, and returns silently if none succeeds.
            for (var i = 0; i < 100; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "PelsaRel.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            // Any exception from Kill is swallowed, for example when a process has already exited.
            try { api.Kill(); sql.Kill(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// xUnit creates a single Stubs for all classes marked [Collection("stubs")] and disposes it
    /// after they finish.
    /// </summary>
    [CollectionDefinition("stubs")]
    public class StubsCollection : ICollectionFixture<Stubs> { }
}
