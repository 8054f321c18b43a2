/*
 * Runs cmd.exe commands (appcmd, netsh, certutil, iisreset, net, regsvr32) to manage IIS sites,
 * app pools and bindings, certificate bindings, firewall rules, IIS services and DLL registration.
 * Most calls take a fresh start info from GetProcess and read standard output to the end, which
 * blocks until the command has finished writing. Where a result is checked, success means the
 * output is non-empty and lacks "ERROR"; methods that end in return true do not inspect the
 * output. Values placed in command lines go through EscapeArgument when unquoted and
 * QuotedArgument when inside double quotes.
 */
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelsaRel.Models
{
    public class AppCmd
    {
        public static bool CreateSite(string name, int port, string dir, bool onlyHttps = false, string domain = "")
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                string output = string.Empty;

                if (onlyHttps)
                {
                    processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd add site /name:" + EscapeArgument(name) + " /physicalpath:\"" + QuotedArgument(dir) + "\"";
                    process.StartInfo = processCommand;
                    process.Start();
                    output = process.StandardOutput.ReadToEnd();

                    if (!string.IsNullOrEmpty(output) && !output.Contains("ERROR"))
                        AddHttpsSiteBinding(name, port, domain);
                }
                else
                {
                    processCommand.Arguments = String.Format("/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd add site /name:{0} /bindings:http://*:{1} /physicalpath:\"{2}\"", EscapeArgument(name), port, QuotedArgument(dir));
                    process.StartInfo = processCommand;
                    process.Start();
                    output = process.StandardOutput.ReadToEnd();
                }

                // This check follows both branches, so an https site whose add failed returns
                // false here before any app pool is made.
                if (string.IsNullOrEmpty(output) || output.Contains("ERROR"))
                    return false;

                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd add apppool /name:" + EscapeArgument(name);
                process.StartInfo = processCommand;
                process.Start();
                output = process.StandardOutput.ReadToEnd();

                if (string.IsNullOrEmpty(output) || output.Contains("ERROR"))
                    return false;

                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd set site /site.name:" + EscapeArgument(name) + " /[path='/'].applicationPool:" + EscapeArgument(name);
                process.StartInfo = processCommand;
                process.Start();
                output = process.StandardOutput.ReadToEnd();

                if (string.IsNullOrEmpty(output) || output.Contains("ERROR"))
                    return false;

                // From here on outputs are not checked: once the pool is assigned, the method
                // returns true whatever the identity and 32-bit steps print.
                processCommand.Arguments = "/c %windir%\\system32\\inetsrv\\appcmd.exe set AppPool " + EscapeArgument(name) + " -processModel.identityType:NetworkService";
                process.StartInfo = processCommand;
                process.Start();
                output = process.StandardOutput.ReadToEnd();

                Enable32Bits(name);

                return true;
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception carrying only the message, so callers cannot catch
                // by the original exception type.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// The site name sits inside double quotes, so only quote characters are stripped from it;
        /// true when appcmd printed something without "ERROR".
        /// </summary>
        public static bool StartSite(string siteName)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd START SITE \"" + QuotedArgument(siteName) + "\"";
                process.StartInfo = processCommand;
                process.Start();

                string output = process.StandardOutput.ReadToEnd();

                return (!string.IsNullOrEmpty(output) && !output.Contains("ERROR"));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public static bool StopSite(string siteName)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd STOP SITE \"" + QuotedArgument(siteName) + "\"";
                process.StartInfo = processCommand;
                process.Start();

                string output = process.StandardOutput.ReadToEnd();

                return (!string.IsNullOrEmpty(output) && !output.Contains("ERROR"));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the site first and then its same-named app pool, matching what CreateSite
        /// builds; if the site delete fails, the pool is left and false is returned.
        /// </summary>
        public static bool RemoveSite(string name)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd DELETE SITE \"" + QuotedArgument(name) + "\"";
                process.StartInfo = processCommand;
                process.Start();
                var output = process.StandardOutput.ReadToEnd();

                if (string.IsNullOrEmpty(output) || output.Contains("ERROR"))
                    return false;

                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd DELETE APPPOOL \"" + QuotedArgument(name) + "\"";
                process.StartInfo = processCommand;
                process.Start();
                output = process.StandardOutput.ReadToEnd();

                if (string.IsNullOrEmpty(output) || output.Contains("ERROR"))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Lets findstr keep the netstat lines that contain ":port" anywhere, then checks the local
        /// address column of each.
        /// </summary>
        public static bool PortIsAvailable(int port)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = String.Format("/c netstat -ano | findStr :{0}", port);
                process.StartInfo = processCommand;
                process.Start();

                var output = process.StandardOutput.ReadToEnd();

                // Only a local address ending in this very port counts as in use.
                return !output.Split('\n').Any(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1)?.EndsWith(":" + port) ?? false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// True only when the listing output is empty. A stopped site still prints a line, so it is
        /// not available here, and SiteExists also reports false for it.
        /// </summary>
        public static bool SiteIsAvailable(string name)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd LIST SITE \"" + QuotedArgument(name) + "\"";
                process.StartInfo = processCommand;
                process.Start();

                var output = process.StandardOutput.ReadToEnd();

                return (string.IsNullOrEmpty(output));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// True when the listing is non-empty and does not mention "Stopped", so an existing but
        /// stopped site reports false.
        /// </summary>
        public static bool SiteExists(string name)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();
                processCommand.Arguments = "/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd LIST SITE \"" + QuotedArgument(name) + "\"";
                process.StartInfo = processCommand;
                process.Start();

                var output = process.StandardOutput.ReadToEnd();

                return (!string.IsNullOrEmpty(output) && !output.Contains("Stopped"));
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Imports the named PFX file from the "certificados" download folder with certutil,
        /// forcing replacement of an existing import with -F.
        /// </summary>
        public static bool InstallCert(string certFileName)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c CERTUTIL -F -P PFX_PASSWORD_PLACEHOLDER -IMPORTPFX \"{FilesController.GetPath(PathTypes.DOWNLOAD, "certificados")}\\{QuotedArgument(certFileName)}\"";

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        public static bool RemoveCert(int port)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = String.Format("/c NETSH HTTP DELETE SSLCERT IPPORT=0.0.0.0:{0}", port);

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// Adds an https binding on every address for the host domain.sites.example, e.g. domain
        /// shop and port 443 give '*:443:shop.sites.example'. ChangeSubDomainNameAndSubdomainPort
        /// and RemoveSubdomain match bindings of this same form.
        /// </summary>
        public static bool AddHttpsSiteBinding(string pubName, int port, string domain)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = String.Format("/c %SYSTEMROOT%\\system32\\inetsrv\\appcmd.exe SET SITE /site.name:{0} /+bindings.[protocol='https',bindingInformation='*:{1}:{2}.sites.example']", EscapeArgument(pubName), port, EscapeArgument(domain));

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        public static bool AddNewCert(int port)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = String.Format("/c NETSH HTTP ADD SSLCERT IPPORT=0.0.0.0:{0} CERTSTORENAME=My CERTHASH={1} APPID={{{2}}}",
                                                            port, GetLastHash(), CertificateController.APPID);

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// Shows the current binding for the port and reports whether its text contains the hash
        /// GetLastHash returns now, i.e. whether the bound certificate is the latest one.
        /// </summary>
        public static bool IsLastHash(int port)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = String.Format("/c NETSH HTTP SHOW sslcert ipport=0.0.0.0:{0}", port);

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            var actualHash = GetLastHash();

            return output.Contains(actualHash);
        }

        /// <summary>
        /// The latest version recorded for the certificate project serves as the certificate hash
        /// for AddNewCert and IsLastHash.
        /// </summary>
        public static string GetLastHash() => ApplicationController.Instancia.ProjectHandler.GetLastVersion(CertificateController.NOME_PROJETO);

        /// <summary>
        /// Starts the setup executable from the download folder with the runas verb and /silent on
        /// a background task, then returns at once without waiting for it.
        /// </summary>
        public static void UpdateAtualizadorForm()
        {
            Task.Factory.StartNew(() =>
            {
                Process process = new Process();

                ProcessStartInfo processCommand = new ProcessStartInfo
                {
                    FileName = $"{FilesController.GetPath(PathTypes.DOWNLOAD, "CyviRelForm")}CyviRelSetup.exe",
                    Verb = "runas",
                    Arguments = "/silent"
                };

                process.StartInfo = processCommand;
                process.Start();
            });
        }

        /// <summary>
        /// Adds a single inbound allow rule that covers all given ports, e.g. {80, 443} gives
        /// localport=80,443.
        /// </summary>
        public static bool OpenTCPPorts(int[] ports)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c netsh advfirewall firewall add rule name=\"SollaNixTCP\" DIR=in action=allow protocol=TCP localport={string.Join(",", ports)}";

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        public static bool ChangeSiteName(string originalPubName, string pubName)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = "/c %SYSTEMROOT%\\system32\\inetsrv\\appcmd.exe SET SITE /site.name:" + EscapeArgument(originalPubName) + " /name:" + EscapeArgument(pubName);

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// Rewrites the http binding that matches *:originalPort: with an empty host to *:port:,
        /// e.g. 8080 to 8081. A binding on that port that has a host name does not match.
        /// </summary>
        public static bool ChangeDomainPort(string pubName, int originalPort, int port)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c %SYSTEMROOT%\\system32\\inetsrv\\appcmd.exe SET SITE {EscapeArgument(pubName)} -bindings.[protocol='http',bindingInformation='*:{originalPort}:'].bindingInformation:*:{port}:";

            process.StartInfo = processCommand;
            process.Start();
            string output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// Rewrites the https binding built by AddHttpsSiteBinding, changing port and subdomain
        /// together, e.g. *:443:old.sites.example becomes *:444:new.sites.example.
        /// </summary>
        public static bool ChangeSubDomainNameAndSubdomainPort(string pubName, string originalSubdomainName, int originalSubdomainPort, string subdomainName, int subdomainPort)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c %SYSTEMROOT%\\system32\\inetsrv\\appcmd.exe SET SITE {EscapeArgument(pubName)} -bindings.[protocol='https',bindingInformation='*:{originalSubdomainPort}:{EscapeArgument(originalSubdomainName)}.sites.example'].bindingInformation:*:{subdomainPort}:{EscapeArgument(subdomainName)}.sites.example";

            process.StartInfo = processCommand;
            process.Start();
            string output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// The /- prefix removes the https binding that matches the original port and subdomain
        /// exactly.
        /// </summary>
        public static bool RemoveSubdomain(string pubName, string originalSubdomainName, int originalSubdomainPort)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c %SYSTEMROOT%\\system32\\inetsrv\\appcmd.exe SET SITE {EscapeArgument(pubName)} /-bindings.[protocol='https',bindingInformation='*:{originalSubdomainPort}:{EscapeArgument(originalSubdomainName)}.sites.example']";

            process.StartInfo = processCommand;
            process.Start();
            var output = process.StandardOutput.ReadToEnd();

            return true;
        }

        /// <summary>
        /// Logs the IIS status, stops the services that status lists, deletes the root folder of
        /// the 64-bit .NET 4 temporary ASP.NET files, starts the services again and logs the status
        /// a second time.
        /// </summary>
        public static bool ClearIISCache()
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();
            var className = ClientProjectsTypes.INTEGRA_SERVICE.Id;

            processCommand.Arguments = $"/c iisreset /status";

            process.StartInfo = processCommand;
            process.Start();

            LogsCyviRel.Write(LogLevels.Information, className, LogTypes.Information, $"Status IIS (Antes atualização) - {process.StandardOutput.ReadToEnd()}");

            // The services are stopped before the delete and restarted in finally, so they come
            // back even when launching the delete throws.
            StartIISServices(false);

            try
            {
                processCommand.Arguments = $"/c rd /s /q \"C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319\\Temporary ASP.NET Files\\root\"";

                process.StartInfo = processCommand;
                process.Start();
                var output = process.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
                // Only a failure to launch cmd reaches here, because rd reports its own errors on
                // standard error, which is not read.
                LogsCyviRel.Write(LogLevels.Error, className, LogTypes.Information, $"Erro ao limpar cache - {ex.Message}");
            }
            finally
            {
                StartIISServices(true);
            }

            processCommand.Arguments = $"/c iisreset /status";

            process.StartInfo = processCommand;
            process.Start();

            LogsCyviRel.Write(LogLevels.Information, className, LogTypes.Information, $"Status IIS (Depois atualização) - {process.StandardOutput.ReadToEnd()}");

            return true;
        }

        /// <summary>
        /// Runs ClearIISCache on a thread-pool task; any exception ends up in the returned Task.
        /// </summary>
        public static Task ClearIISCashAsync() => Task.Factory.StartNew(() => ClearIISCache());

        /// <summary>
        /// Reads iisreset /status and runs net start or net stop with /y for each service named
        /// there, in the order listed; iniciar true starts and false stops.
        /// </summary>
        public static bool StartIISServices(bool iniciar)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c iisreset /status";

            process.StartInfo = processCommand;
            process.Start();

            var output = process.StandardOutput.ReadToEnd();

            List<string> servicos = new List<string>();
            servicos.AddRange(output.Split('\r'));

            // Only lines that have both parentheses name a service. Splitting on '\r' leaves a
            // leading '\n' on the lines, which is harmless because the extracted name is trimmed.
            servicos = servicos
                        .Where(x => x.Contains('(') && x.Contains(')'))
                        .ToList();

            foreach (var item in servicos)
            {
                // Takes the trimmed text between the first '(' and the first ')', e.g. "Status for
                // X ( W3SVC ) : Running" gives W3SVC.
                var service = item.Substring(item.IndexOf('(') + 1, (item.IndexOf(')') - item.IndexOf('(') - 1)).Trim();

                if (iniciar)
                {
                    processCommand.Arguments = $"/c net start {service} /y";

                    process.StartInfo = processCommand;
                    process.Start();
                    output = process.StandardOutput.ReadToEnd();
                }
                else
                {
                    processCommand.Arguments = $"/c net stop {service} /y";

                    process.StartInfo = processCommand;
                    process.Start();
                    output = process.StandardOutput.ReadToEnd();
                }
            }

            return true;
        }

        /// <summary>
        /// RedirectStandardOutput requires UseShellExecute to be false. With shell execution off,
        /// the runas Verb has no effect, so the commands run with this process's own rights.
        /// </summary>
        private static ProcessStartInfo GetProcess()
            => new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                LoadUserProfile = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas"
            };

        /// <summary>
        /// For values placed outside quotes: removes double quotes and caret-escapes the cmd
        /// metacharacters ^ &amp; | &lt; &gt;, e.g. a&amp;b becomes a^&amp;b; null stays null.
        /// </summary>
        private static string EscapeArgument(string value)
            => value == null ? null : Regex.Replace(value.Replace("\"", string.Empty), @"[\^&|<>]", "^$0");

        /// <summary>
        /// For values placed inside double quotes: only the quote characters are removed, so the
        /// value stays inside the surrounding quotes, e.g. my"site becomes mysite.
        /// </summary>
        private static string QuotedArgument(string value)
            => value?.Replace("\"", string.Empty);

        /// <summary>
        /// Works on the app pool that has the site's name, as CreateSite creates them. /text:
        /// prints only the attribute value, so a pool already set to "true" returns true unchanged;
        /// otherwise the flag is set and that command's output decides the result.
        /// </summary>
        public static bool Enable32Bits(string siteName)
        {
            Process process = new Process();
            ProcessStartInfo processCommand = GetProcess();

            processCommand.Arguments = $"/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd list apppool {EscapeArgument(siteName)} /text:enable32BitAppOnWin64";

            process.StartInfo = processCommand;
            process.Start();
            string output = process.StandardOutput.ReadToEnd();

            if (output.Trim().Equals("true")) return true;

            processCommand.Arguments = $"/c %SYSTEMROOT%\\System32\\inetsrv\\appcmd set apppool {EscapeArgument(siteName)} /enable32BitAppOnWin64:true";

            process.StartInfo = processCommand;
            process.Start();
            output = process.StandardOutput.ReadToEnd();

            return (!string.IsNullOrEmpty(output) && !output.Contains("ERROR"));
        }

        /// <summary>
        /// Registers the DLL silently with regsvr32 /s. A path that does not exist is skipped with
        /// no error.
        /// </summary>
        public static void RegistraDll(string fileDirectory)
        {
            if (File.Exists(fileDirectory))
            {
                Process process = new Process();
                ProcessStartInfo processCommand = GetProcess();

                processCommand.Arguments = $"/c regsvr32 /s \"" + QuotedArgument(fileDirectory) + "\"";

                process.StartInfo = processCommand;
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
            }
        }
    }
}
