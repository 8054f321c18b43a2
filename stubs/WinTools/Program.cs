// Stand-in for the Windows tools that Models/AppCmd.cs runs through "cmd.exe /c ..." (IIS's appcmd,
// netsh, certutil, iisreset, net, regsvr32, rd, netstat | findstr) and that ServicesController runs
// as sc.exe (create, delete, queryex). Built as cmd.exe and copied as sc.exe into bin/tools, which
// the start command and the tests put first on PATH. It keeps IIS's and the service manager's
// state in a JSON file (WINTOOLS_STATE, or state.json beside the program) and answers in the
// words the code reads. Mono drops backslashes outside quotes when it splits the arguments, so
// tools are matched by name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace WinTools
{
    /// <summary>
    /// Each run holds the lock file, loads the saved state (or a new State whose three IIS services
    /// start Running), adds the command line without carets to History, and answers through Sc when
    /// the program is named sc, otherwise through Cmd with the first argument skipped. It then
    /// saves the state, prints the answer and exits with 1 when the answer contains ERROR or
    /// FAILED, else 0.
    /// </summary>
    public class Site
    {
        public string Name;
        public string PhysicalPath;
        public string State = "Started";
        public string AppPool;
        public List<string> Bindings = new List<string>();
    }

    public class AppPool
    {
        public string Name;
        public string Identity = "ApplicationPoolIdentity";
        public bool Enable32Bit;
    }

    public class Service
    {
        public string Name;
        public string BinPath;
        public string Start;
        public string DisplayName;
    }

    public class State
    {
        public List<Site> Sites = new List<Site>();
        public List<AppPool> AppPools = new List<AppPool>();
        public Dictionary<string, string> SslCerts = new Dictionary<string, string>();
        public List<int> FirewallPorts = new List<int>();
        public List<string> ImportedCertificates = new List<string>();
        public Dictionary<string, string> IisServices = new Dictionary<string, string> { ["IISADMIN"] = "Running", ["WAS"] = "Running", ["W3SVC"] = "Running" };
        public List<string> RegisteredDlls = new List<string>();
        public List<Service> Services = new List<Service>();
        public List<string> History = new List<string>();
    }

    public static class Program
    {
        private static State state;

        public static int Main(string[] args)
        {
            var file = Environment.GetEnvironmentVariable("WINTOOLS_STATE")
                ?? Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "state.json");
            using var lockFile = Lock(file + ".lock");
            {
                state = File.Exists(file) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(file)) : new State();
                var tokens = args.Select(a => a.Replace("^", "")).ToList();
                state.History.Add(string.Join(" ", tokens));
                var sc = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).Equals("sc", StringComparison.OrdinalIgnoreCase);
                var output = sc ? Sc(tokens) : Cmd(tokens.Skip(1).ToList());
                File.WriteAllText(file, JsonConvert.SerializeObject(state, Formatting.Indented));
                Console.Out.Write(output);
                return output.Contains("ERROR") || output.Contains("FAILED") ? 1 : 0;
            }
        }

        /// <summary>One tool at a time: the agent starts some without waiting for them.</summary>
        private static FileStream Lock(string path)
        {
            while (true)
            {
                try { return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException)
                {
                    if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddSeconds(-30)) File.Delete(path);
                    Thread.Sleep(20);
                }
            }
        }

        private static string Cmd(List<string> words)
        {
            var tool = words[0].ToLowerInvariant();
            var rest = words.Skip(1).ToList();
            if (tool.EndsWith("appcmd") || tool.EndsWith("appcmd.exe")) return AppCmd(rest);
            switch (tool)
            {
                case "netsh": return Netsh(rest);
                case "netstat": return Netstat(words);
                case "certutil": return CertUtil(rest);
                // Any iisreset call only prints the stored status of the three IIS services and
                // changes nothing, whereas the real iisreset with no switch stops and restarts
                // them.
                case "iisreset": return string.Join("\r\n", state.IisServices.Select(s => $"Status for {s.Key} ( {s.Key} ) : {s.Value}")) + "\r\n";
                case "net": return Net(rest);
                case "regsvr32":
                    // Only the file's existence is checked and its path recorded; unlike regsvr32,
                    // the DLL is never loaded or registered.
                    var dll = LocalPath(rest.Last());
                    if (!File.Exists(dll)) return "ERROR: module not found " + dll;
                    if (!state.RegisteredDlls.Contains(dll)) state.RegisteredDlls.Add(dll);
                    return "";
                case "rd":
                    var folder = LocalPath(string.Join(" ", rest.Where(w => !w.StartsWith("/"))));
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    return "";
            }
            return "ERROR: '" + words[0] + "' is not recognized as an internal or external command";
        }

        /// <summary>Windows paths as the agent writes them, read on this machine.</summary>
        private static string LocalPath(string path) => Regex.Replace(path.Trim('"').Replace('\\', '/'), "/+", "/");

        private static string Option(List<string> words, string name)
        {
            var word = words.FirstOrDefault(w => w.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return word?.Substring(name.Length);
        }

        /// <summary>An sc.exe option, written "name=value" or "name= value"; null when it is absent.</summary>
        private static string ScOption(List<string> words, string name)
        {
            var value = Option(words, name);
            return value == "" ? words[words.FindIndex(w => w.Equals(name, StringComparison.OrdinalIgnoreCase)) + 1] : value;
        }

        private static string NotFound(string kind, string name) => $"ERROR ( message:Cannot find {kind} object with identifier \"{name}\". )";

        private static Site FindSite(string name) => state.Sites.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        private static AppPool FindPool(string name) => state.AppPools.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        private static string AppCmd(List<string> words)
        {
            var verb = words[0].ToLowerInvariant();
            var kind = words[1].ToLowerInvariant();
            var args = words.Skip(2).ToList();
            var name = Option(args, "/site.name:") ?? Option(args, "/name:") ?? args.FirstOrDefault(a => !a.StartsWith("/") && !a.StartsWith("-"));

            if (kind == "site")
            {
                var site = FindSite(name);
                switch (verb)
                {
                    case "add":
                        if (site != null) return $"ERROR ( message:Failed to add duplicate collection element \"{name}\". )";
                        site = new Site { Name = name, PhysicalPath = Option(args, "/physicalpath:") };
                        var http = Option(args, "/bindings:");
                        if (http != null) site.Bindings.Add(Regex.Replace(http, "^http://([^:]*:[0-9]+)$", "http/$1:"));
                        state.Sites.Add(site);
                        return $"SITE object \"{name}\" added\r\n";
                    case "list":
                        // The id is the site's position in the list, so it shifts after a delete,
                        // unlike IIS ids; a list with no site name returns nothing, where appcmd
                        // lists every site.
                        return site == null ? "" : $"SITE \"{site.Name}\" (id:{state.Sites.IndexOf(site) + 1},bindings:{string.Join(",", site.Bindings)},state:{site.State})\r\n";
                }
                if (site == null) return NotFound("SITE", name);
                switch (verb)
                {
                    case "start":
                        site.State = "Started";
                        return $"\"{site.Name}\" successfully started.\r\n";
                    case "stop":
                        site.State = "Stopped";
                        return $"\"{site.Name}\" successfully stopped\r\n";
                    case "delete":
                        state.Sites.Remove(site);
                        return $"SITE object \"{site.Name}\" deleted\r\n";
                    case "set":
                        return SetSite(site, args);
                }
            }
            if (kind == "apppool")
            {
                var pool = FindPool(name);
                if (verb == "add")
                {
                    if (pool != null) return $"ERROR ( message:Failed to add duplicate collection element \"{name}\". )";
                    state.AppPools.Add(new AppPool { Name = name });
                    return $"APPPOOL object \"{name}\" added\r\n";
                }
                if (pool == null) return verb == "list" ? "" : NotFound("APPPOOL", name);
                switch (verb)
                {
                    case "delete":
                        state.AppPools.Remove(pool);
                        return $"APPPOOL object \"{pool.Name}\" deleted\r\n";
                    case "list":
                        // Any /text: option answers with enable32BitAppOnWin64 whatever attribute
                        // it names, whereas appcmd prints the attribute asked for.
                        return Option(args, "/text:") != null ? (pool.Enable32Bit ? "true" : "false") + "\r\n" : $"APPPOOL \"{pool.Name}\"\r\n";
                    case "set":
                        var identity = Option(args, "-processModel.identityType:");
                        if (identity != null) pool.Identity = identity;
                        var enable = Option(args, "/enable32BitAppOnWin64:");
                        if (enable != null) pool.Enable32Bit = bool.Parse(enable);
                        return $"APPPOOL object \"{pool.Name}\" changed\r\n";
                }
            }
            return "ERROR ( message:Unknown command. )";
        }

        private static readonly Regex BindingFilter = new Regex(@"bindings\.\[protocol='?(\w+)'?,bindingInformation='?([^'\]]*)'?\]");

        private static string SetSite(Site site, List<string> args)
        {
            foreach (var arg in args)
            {
                var pool = Regex.Match(arg, @"^/\[path='?/'?\]\.applicationPool:(.+)$");
                var rename = Regex.Match(arg, "^/name:(.+)$");
                var binding = BindingFilter.Match(arg);
                if (pool.Success)
                {
                    if (FindPool(pool.Groups[1].Value) == null) return NotFound("APPPOOL", pool.Groups[1].Value);
                    site.AppPool = pool.Groups[1].Value;
                }
                else if (rename.Success)
                {
                    site.Name = rename.Groups[1].Value;
                }
                else if (binding.Success)
                {
                    var current = binding.Groups[1].Value + "/" + binding.Groups[2].Value;
                    if (arg.StartsWith("/+"))
                    {
                        if (site.Bindings.Contains(current)) return "ERROR ( message:Cannot add duplicate collection entry of type 'binding'. )";
                        site.Bindings.Add(current);
                    }
                    else if (!site.Bindings.Contains(current))
                    {
                        return "ERROR ( message:Cannot find requested collection element. )";
                    }
                    else if (arg.StartsWith("/-"))
                    {
                        site.Bindings.Remove(current);
                    }
                    else
                    {
                        var changed = arg.Substring(arg.IndexOf("].bindingInformation:", StringComparison.Ordinal) + 21);
                        site.Bindings[site.Bindings.IndexOf(current)] = binding.Groups[1].Value + "/" + changed;
                    }
                }
            }
            return $"SITE object \"{site.Name}\" changed\r\n";
        }

        private static IEnumerable<int> SitePorts() =>
            state.Sites.SelectMany(s => s.Bindings).Select(b => int.Parse(b.Split(':')[1])).Distinct();

        private static string Netstat(List<string> words)
        {
            // Only ports from stored site bindings are shown, all listening with PID 4, in place
            // of the machine's real sockets.
            var lines = SitePorts().Select(p => $"  TCP    0.0.0.0:{p}           0.0.0.0:0              LISTENING       4");
            var filter = words.SkipWhile(w => !w.Equals("findstr", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
            if (filter != null) lines = lines.Where(l => l.Contains(filter));
            return string.Concat(lines.Select(l => l + "\r\n"));
        }

        private static string Netsh(List<string> words)
        {
            var text = string.Join(" ", words);
            if (Regex.IsMatch(text, "^advfirewall firewall add rule", RegexOptions.IgnoreCase))
            {
                foreach (var port in (Option(words, "localport=") ?? "").Split(',').Where(p => p != "").Select(int.Parse))
                    if (!state.FirewallPorts.Contains(port)) state.FirewallPorts.Add(port);
                return "Ok.\r\n\r\n";
            }
            var ipport = Option(words, "ipport=") ?? Option(words, "IPPORT=");
            var verb = words[1].ToLowerInvariant();
            switch (verb)
            {
                case "add":
                    if (ipport.EndsWith(":0")) return "\r\nSSL Certificate add failed, Error: 87\r\nThe parameter is incorrect.\r\n";
                    if (state.SslCerts.ContainsKey(ipport)) return "\r\nSSL Certificate add failed, Error: 183\r\nCannot create a file when that file already exists.\r\n";
                    // Any earlier certutil import is enough here; the given hash is not looked up
                    // in a certificate store as netsh does.
                    if (state.ImportedCertificates.Count == 0) return "\r\nSSL Certificate add failed, Error: 1312\r\nA specified logon session does not exist.\r\n";
                    state.SslCerts[ipport] = Option(words, "CERTHASH=");
                    return "\r\nSSL Certificate successfully added\r\n\r\n";
                case "delete":
                    if (!state.SslCerts.Remove(ipport)) return "\r\nSSL Certificate deletion failed, Error: 2\r\nThe system cannot find the file specified.\r\n";
                    return "\r\nSSL Certificate successfully deleted\r\n\r\n";
                case "show":
                    if (!state.SslCerts.TryGetValue(ipport, out var hash)) return "\r\nSSL Certificate bindings:\r\n-------------------------\r\n\r\n";
                    return "\r\nSSL Certificate bindings:\r\n-------------------------\r\n\r\n" +
                           $"    IP:port                      : {ipport}\r\n    Certificate Hash             : {hash}\r\n" +
                           "    Application ID               : {00112233-4455-6677-8899-aabbccddeeff}\r\n    Certificate Store Name       : My\r\n\r\n";
            }
            return "ERROR: The following command was not found: " + text;
        }

        private static string CertUtil(List<string> words)
        {
            var index = words.FindIndex(w => w.Equals("-importpfx", StringComparison.OrdinalIgnoreCase));
            var file = LocalPath(string.Join(" ", words.Skip(index + 1)));
            if (!File.Exists(file)) return "CertUtil: -importPFX command FAILED: 0x80070002 (WIN32: 2 ERROR_FILE_NOT_FOUND)\r\n";
            state.ImportedCertificates.Add(file);
            // Any existing file counts as imported, with no check of its contents, and the reply
            // always names the same certificate.
            return "Certificate \"sites.example\" added to store.\r\n\r\nCertUtil: -importPFX command completed successfully.\r\n";
        }

        private static string Net(List<string> words)
        {
            var name = words[1];
            // Only the three IIS services are known, so a service made with sc create gives error
            // 1060 here.
            if (!state.IisServices.ContainsKey(name)) return "System error 1060 has occurred.\r\n\r\nThe specified service does not exist as an installed service.\r\n";
            var start = words[0].Equals("start", StringComparison.OrdinalIgnoreCase);
            state.IisServices[name] = start ? "Running" : "Stopped";
            return $"The {name} service was {(start ? "started" : "stopped")} successfully.\r\n\r\n";
        }

        private static string Sc(List<string> words)
        {
            switch (words[0].ToLowerInvariant())
            {
                case "create":
                    var name = words[1];
                    if (state.Services.Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return "[SC] CreateService FAILED 1073:\r\n\r\nThe specified service already exists.\r\n\r\n";
                    state.Services.Add(new Service { Name = name, BinPath = ScOption(words, "binpath="), Start = Option(words, "start="), DisplayName = ScOption(words, "displayname=") });
                    return "[SC] CreateService SUCCESS\r\n";
                case "delete":
                    var service = state.Services.FirstOrDefault(s => s.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase));
                    if (service == null) return "[SC] OpenService FAILED 1060:\r\n\r\nThe specified service does not exist as an installed service.\r\n\r\n";
                    state.Services.Remove(service);
                    return "[SC] DeleteService SUCCESS\r\n";
                case "queryex":
                    // Lists every created service as stopped with PID 0, whatever follows queryex,
                    // unlike sc.exe, which reports the real state of the services asked for.
                    return string.Join("\r\n", state.Services.Select(s =>
                        $"\r\nSERVICE_NAME: {s.Name}\r\nDISPLAY_NAME: {s.DisplayName ?? s.Name}\r\n        TYPE               : 10  WIN32_OWN_PROCESS\r\n        STATE              : 1  STOPPED\r\n        PID                : 0"));
            }
            return "ERROR: unknown sc command " + words[0];
        }
    }
}
