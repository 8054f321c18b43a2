// Stand-in for the management API (and, in B2.cs, for B2 storage) that the agent reaches through
// ApiClient/ApiClientHandler.cs: an HttpListener on 127.0.0.1 serving every endpoint the client
// calls, in the DefaultResponse envelope. State lives in memory and in <data>/state.json; the
// published projects come from <data>/catalog.json ([{ "projectId", "version", "file" }], files
// relative to the data folder), served under /files/.
// Usage: mono ApiServer.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class ApiException : Exception
    {
        public int Status { get; }
        public ApiException(int status, string message) : base(message) { Status = status; }
    }

    public partial class Server
    {
        private readonly string dataFolder;
        private readonly string baseUrl;
        private readonly JObject state;
        private readonly object sync = new object();

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Run();
        }

        public Server(int port, string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.dataFolder);
            baseUrl = $"http://127.0.0.1:{port}";
            var file = StatePath;
            state = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            foreach (var name in new[] { "servers", "backups" })
                if (state[name] == null) state[name] = new JArray();
        }

        private string StatePath => Path.Combine(dataFolder, "state.json");

        public void Run()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine("listening on " + baseUrl);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (path.StartsWith("/files/"))
                {
                    ServeFile(path.Substring(7), response);
                    return;
                }
                if (path.StartsWith("/b2api/") || path.StartsWith("/b2upload/"))
                {
                    HandleB2(context, path);
                    return;
                }
                JToken data;
                lock (sync)
                {
                    data = Route(context.Request.HttpMethod, path, context.Request);
                    File.WriteAllText(StatePath, state.ToString());
                }
                Reply(response, 200, Envelope(true, new string[0], data));
            }
            catch (ApiException e)
            {
                Reply(response, e.Status, Envelope(false, new[] { e.Message }, null));
            }
            catch (Exception e)
            {
                Reply(response, 400, Envelope(false, new[] { e.Message }, null));
            }
        }

        private static JObject Envelope(bool success, string[] errors, JToken data)
        {
            var items = new JArray();
            if (data != null) items.Add(data);
            return new JObject { ["success"] = success, ["message"] = success ? "ok" : "erro", ["errors"] = new JArray(errors), ["data"] = items };
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private void ServeFile(string name, HttpListenerResponse response)
        {
            var file = Path.GetFullPath(Path.Combine(dataFolder, Uri.UnescapeDataString(name)));
            if (!file.StartsWith(dataFolder) || !File.Exists(file))
                throw new ApiException(404, "Arquivo não encontrado");
            var bytes = File.ReadAllBytes(file);
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static JObject Body(HttpListenerRequest request)
        {
            var text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            var token = JToken.Parse(text);
            // The client serializes its input to a JSON string before handing it to RestSharp.
            if (token.Type == JTokenType.String) token = JToken.Parse((string)token);
            return (JObject)token;
        }

        private static JToken Field(JObject body, string name)
        {
            return body.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 24);

        private JArray Servers => (JArray)state["servers"];

        private JObject FindServer(string id)
        {
            return Servers.Cast<JObject>().FirstOrDefault(s => (string)s["serverId"] == id)
                ?? throw new ApiException(400, "Servidor não encontrado");
        }

        private static JObject FindDatabase(JObject server, string id)
        {
            return server["dataBases"].Cast<JObject>().FirstOrDefault(d => (string)d["databaseId"] == id)
                ?? throw new ApiException(400, "Banco de dados não encontrado");
        }

        private static JObject FindProject(JObject server, string id)
        {
            return server["projects"].Cast<JObject>().FirstOrDefault(p => (string)p["clientProjectId"] == id)
                ?? throw new ApiException(400, "Projeto não encontrado");
        }

        private static readonly string[] ProjectFields =
        {
            "type", "projectID", "directoryPath", "dataBase", "currentVersion", "lastUpdate", "siteName", "port",
            "useSubdomain", "subdomainName", "subdomainPort", "instanceName", "moniAddress", "status"
        };

        private static void CopyProject(JObject body, JObject project)
        {
            foreach (var name in ProjectFields)
            {
                var value = Field(body, name);
                if (value != null) project[name] = value;
            }
        }

        private JToken Route(string method, string path, HttpListenerRequest request)
        {
            var parts = path.Split('/');
            var serverHeader = request.Headers["serverId"];
            switch (method + " " + path.ToLowerInvariant())
            {
                case "GET /api/v1/healthcheck/checkhealth":
                    return null;
                case "GET /api/v1/projects/projectlist":
                    return ProjectList(request.QueryString.GetValues("projectIds") ?? new string[0]);
                case "GET /api/v1/servers/getcurrentserver":
                    var current = Servers.Cast<JObject>().FirstOrDefault(s => (string)s["serverId"] == serverHeader);
                    return current ?? throw new ApiException(404, "Servidor não encontrado");
                case "GET /api/v1/servers/recoverserverid":
                    return RecoverServerId(request.QueryString.GetValues("Units"), request.QueryString["User"]);
                case "POST /api/v1/servers/newserver":
                    return NewServer(Body(request));
            }

            var body = Body(request);
            if (method == "PUT" && parts.Length == 7 && parts[3] == "servers" && parts[5] == "updateproject")
            {
                var project = FindProject(FindServer(parts[4]), parts[6]);
                CopyProject(body, project);
                return null;
            }
            if (method == "PUT" && parts.Length == 7 && parts[3] == "servers" && parts[5] == "updatedatabase")
            {
                var database = FindDatabase(FindServer(parts[4]), parts[6]);
                foreach (var name in new[] { "server", "name", "user", "password", "units" })
                    if (Field(body, name) != null) database[name] = Field(body, name);
                database["Status"] = Field(body, "status");
                return null;
            }
            if (method == "PUT" && parts.Length == 6 && parts[3] == "servers" && parts[5] == "update-ip")
            {
                FindServer(parts[4])["ip"] = Field(body, "ip");
                return null;
            }
            if (method == "POST" && path.ToLowerInvariant() == "/api/v1/backup/newbackup")
            {
                var server = FindServer(serverHeader);
                FindDatabase(server, (string)Field(body, "databaseId"));
                body["serverId"] = serverHeader;
                ((JArray)state["backups"]).Add(body);
                return null;
            }

            var target = FindServer(serverHeader);
            switch (method + " " + path.ToLowerInvariant())
            {
                case "PUT /api/v1/servers/updatelastcheck":
                    target["lastCheck"] = Field(body, "lastCheck");
                    return null;
                case "PUT /api/v1/servers/updateservicesstatus":
                    target["updaterStatus"] = Field(body, "updaterStatus");
                    target["guardianStatus"] = Field(body, "guardianStatus");
                    return null;
                case "PUT /api/v1/servers/updateservernickname":
                    target["serverNickname"] = Field(body, "nickname");
                    return null;
                case "PUT /api/v1/servers/updatedllversion":
                    target["dllVersion"] = Field(body, "dllVersion");
                    return null;
                case "PUT /api/v1/servers/updateformversion":
                    target["formVersion"] = Field(body, "formVersion");
                    return null;
                case "PUT /api/v1/servers/adddatabase":
                    var database = new JObject { ["databaseId"] = NewId(), ["Status"] = true };
                    foreach (var name in new[] { "server", "name", "user", "password", "units" })
                        database[name] = Field(body, name);
                    ((JArray)target["dataBases"]).Add(database);
                    var units = target["units"].Values<int>().Union(database["units"].Values<int>());
                    target["units"] = new JArray(units);
                    return null;
                case "DELETE /api/v1/servers/removedatabase":
                    FindDatabase(target, (string)Field(body, "id")).Remove();
                    return null;
                case "PUT /api/v1/servers/addproject":
                    var project = new JObject { ["clientProjectId"] = NewId(), ["status"] = true };
                    CopyProject(body, project);
                    ((JArray)target["projects"]).Add(project);
                    return null;
                case "DELETE /api/v1/servers/removeproject":
                    FindProject(target, (string)Field(body, "clientProjectId")).Remove();
                    return null;
                case "PUT /api/v1/servers/updateversionproject":
                    var versioned = FindProject(target, (string)Field(body, "clientProjectId"));
                    versioned["currentVersion"] = Field(body, "currentVersion");
                    versioned["lastUpdate"] = Field(body, "lastUpdate");
                    return null;
                case "PUT /api/v1/servers/updatedatabaseproject":
                    FindProject(target, (string)Field(body, "clientProjectId"))["dataBase"] = Field(body, "database");
                    return null;
                case "PUT /api/v1/servers/savebackupconfig":
                    var settings = new JObject();
                    foreach (var name in new[] { "directory", "tempDirectory", "schedules" })
                        settings[name] = Field(body, name);
                    FindDatabase(target, request.Headers["databaseId"])["BackupSettings"] = settings;
                    return null;
            }
            throw new ApiException(404, "Rota não encontrada: " + method + " " + path);
        }

        private JToken ProjectList(string[] ids)
        {
            var catalogFile = Path.Combine(dataFolder, "catalog.json");
            var catalog = File.Exists(catalogFile) ? JArray.Parse(File.ReadAllText(catalogFile)) : new JArray();
            var list = new JArray();
            foreach (var id in ids)
            {
                var entry = catalog.Cast<JObject>().FirstOrDefault(p => (string)p["projectId"] == id);
                if (entry != null)
                    list.Add(new JObject
                    {
                        ["projectId"] = id,
                        ["version"] = entry["version"],
                        ["ftpPath"] = baseUrl + "/files/" + Uri.EscapeDataString((string)entry["file"])
                    });
            }
            return list;
        }

        private JToken RecoverServerId(string[] units, string user)
        {
            JObject found = null;
            if (units != null && units.Length > 0)
            {
                var wanted = units.Select(int.Parse).ToList();
                found = Servers.Cast<JObject>().FirstOrDefault(s => wanted.All(u => s["units"].Values<int>().Contains(u)));
            }
            else if (!string.IsNullOrEmpty(user))
            {
                found = Servers.Cast<JObject>().FirstOrDefault(s => string.Equals((string)s["user"], user, StringComparison.OrdinalIgnoreCase));
            }
            if (found == null) throw new ApiException(404, "Servidor não encontrado");
            return new JObject { ["id"] = found["serverId"] };
        }

        private JToken NewServer(JObject body)
        {
            var server = new JObject
            {
                ["serverId"] = NewId(),
                ["units"] = Field(body, "units") ?? new JArray(),
                ["internal"] = Field(body, "internal")?.Type == JTokenType.Boolean && (bool)Field(body, "internal"),
                ["user"] = Field(body, "user") ?? "",
                ["dllVersion"] = Field(body, "dllVersion"),
                ["formVersion"] = null,
                ["serverNickname"] = null,
                ["lastCheck"] = null,
                ["updaterStatus"] = false,
                ["guardianStatus"] = false,
                ["ip"] = null,
                ["dataBases"] = new JArray(),
                ["projects"] = new JArray()
            };
            Servers.Add(server);
            return new JObject { ["id"] = server["serverId"] };
        }
    }
}
