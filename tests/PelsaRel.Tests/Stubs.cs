using System;
using System.Diagnostics;
using System.IO;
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
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "pelsarel-tests-" + Guid.NewGuid().ToString("N"));
        public string ApiUrl { get; }
        private readonly Process api;

        public Stubs()
        {
            Directory.CreateDirectory(DataFolder);
            var port = FreePort();
            ApiUrl = "http://127.0.0.1:" + port;
            api = Start(Path.Combine(Root, "stubs", "ApiServer", "bin", "Debug", "net48", "ApiServer.exe"), port + " \"" + Path.Combine(DataFolder, "api") + "\"");
            WaitForPort(port);
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.config"),
                $"<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"api_url\" value=\"{ApiUrl}\" /><add key=\"b2_url\" value=\"{ApiUrl}\" /></appSettings></configuration>");
            Catalog(new JArray());
            ApplicationController.Instancia.SaveServer(new DataBase("127.0.0.1,1", "loja", "sa", "senha", new[] { 1, 2 }));
        }

        public JObject State() => JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "api", "state.json")));

        public JObject ServerState() => (JObject)State()["servers"][0];

        public void Catalog(JArray entries) => File.WriteAllText(Path.Combine(DataFolder, "api", "catalog.json"), entries.ToString());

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
            try { api.Kill(); } catch (Exception) { }
        }
    }

    [CollectionDefinition("stubs")]
    public class StubsCollection : ICollectionFixture<Stubs> { }
}
