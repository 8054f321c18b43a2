/*
 * Controls Windows services by name, where an instance name is appended as "_" plus the instance.
 * Status is read through ServiceController and mapped to ServiceStates, which the extension
 * methods turn into display and button text. Start and Stop check that state before acting.
 * Install and Uninstall run sc.exe and judge success from its text output; Install also starts the
 * new service. Versions come from constants, a version text file, or the executable named in the
 * registry. Outcomes are written through LogsCyviRel. Start and Uninstall log failures and swallow
 * them, Install logs and rethrows, and Stop can throw TimeoutException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using PelsaRel.Constantes;
using PelsaRel.Functions;
using System.Text.RegularExpressions;
using PelsaRel.Enums;

namespace PelsaRel
{
    public static class ServicesController
    {
        /// <summary>
        /// Reading Status throws when no service has this name. Any exception inside the try is
        /// reported as SERVICE_NOT_INSTALLED instead of being propagated.
        /// </summary>
        public static ServiceStates GetServiceState(string serviceName)
        {
            using ServiceController serviceController = new ServiceController(serviceName);
            try
            {
                switch (serviceController.Status)
                {
                    case ServiceControllerStatus.ContinuePending:
                        return ServiceStates.SERVICE_CONTINUE_PENDING;
                    case ServiceControllerStatus.Paused:
                        return ServiceStates.SERVICE_PAUSED;
                    case ServiceControllerStatus.PausePending:
                        return ServiceStates.SERVICE_PAUSE_PENDING;
                    case ServiceControllerStatus.Running:
                        return ServiceStates.SERVICE_RUNNING;
                    case ServiceControllerStatus.StartPending:
                        return ServiceStates.SERVICE_START_PENDING;
                    case ServiceControllerStatus.Stopped:
                        return ServiceStates.SERVICE_STOPPED;
                    case ServiceControllerStatus.StopPending:
                        return ServiceStates.SERVICE_STOP_PENDING;
                    // Any status outside the seven listed values is reported as changing.
                    default:
                        return ServiceStates.SERVICE_STATUS_CHANGING;
                }
            }
            catch (Exception)
            {
                return ServiceStates.SERVICE_NOT_INSTALLED;
            }
        }
        /// <summary>
        /// Extensão da cinfiguração ServiceStates
        /// </summary>
        /// <returns>Conversão em texto da ServiceStates</returns>
        public static string GetServiceStateString(this ServiceStates state)
        {
            switch (state)
            {
                case ServiceStates.SERVICE_CONTINUE_PENDING:
                    return "Reinicialização Pendente";
                case ServiceStates.SERVICE_PAUSED:
                    return "Pausado";
                case ServiceStates.SERVICE_PAUSE_PENDING:
                    return "Pausa Pendente";
                case ServiceStates.SERVICE_RUNNING:
                    return "Executando";
                case ServiceStates.SERVICE_START_PENDING:
                    return "Inicialização Pendente";
                case ServiceStates.SERVICE_STOPPED:
                    return "Parado";
                case ServiceStates.SERVICE_STOP_PENDING:
                    return "Parada Pendente";
                case ServiceStates.SERVICE_NOT_INSTALLED:
                    return "Não Instalado";
                case ServiceStates.SERVICE_STATUS_CHANGING:
                    return "Status em Alteração";
                // Any other enum value yields an empty string, so a label bound to it shows
                // nothing.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Label for a single action button. Paused or stopped offers start, running offers stop
        /// and not installed offers install. Every pending or changing state shows the updating
        /// label.
        /// </summary>
        public static string GetServiceStateStringButton(this ServiceStates state)
        {
            switch (state)
            {
                case ServiceStates.SERVICE_PAUSED:
                    return "Iniciar";
                case ServiceStates.SERVICE_RUNNING:
                    return "Parar";
                case ServiceStates.SERVICE_STOPPED:
                    return "Iniciar";
                case ServiceStates.SERVICE_NOT_INSTALLED:
                    return "Instalar";
                default:
                    return "Atualizando";
            }
        }

        /// <summary>
        /// Verifica se o serviço está em execução
        /// </summary>
        public static bool ServiceIsRunning(string serviceName)
        {
            // Any exception while reading the status makes this false, because GetServiceState
            // reports it as SERVICE_NOT_INSTALLED.
            return GetServiceState(serviceName) == ServiceStates.SERVICE_RUNNING;
        }

        /// <summary>
        /// Passes the shared Array.Empty instance, which the overload below recognises by reference
        /// as "no arguments".
        /// </summary>
        public static void Start(string serviceName, string instanceName = "")
        {
            Start(serviceName, Array.Empty<string>(), instanceName);
        }

        public static void Start(string serviceName, string[] args, string instanceName)
        {
            try
            {
                // A non-blank instance is appended with an underscore, so base name "Svc" with
                // instance "A" becomes "Svc_A". A null or blank instance adds nothing.
                string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;
                string fullServiceName = serviceName + instanceNameExtension;

                var state = GetServiceState(fullServiceName);
                
                // Start is requested only from stopped, paused or the other pending states. A
                // missing, running or already starting service is left alone and nothing is
                // logged.
                if ((state != ServiceStates.SERVICE_NOT_INSTALLED) && (state != ServiceStates.SERVICE_RUNNING) && (state != ServiceStates.SERVICE_START_PENDING))
                {
                    using ServiceController serviceController = new ServiceController(fullServiceName);

                    // This compares references. Only the cached empty array takes this branch; a
                    // separately created empty array goes to Start(args).
                    if (args == Array.Empty<string>())
                    {
                        serviceController.Start();
                    }
                    else
                    {
                        serviceController.Start(args);
                    }

                    // Logged as soon as the request is sent. The call does not wait for the
                    // service to reach Running.
                    LogsCyviRel.Write(LogLevels.Information, 
                        fullServiceName, 
                        LogTypesService.Start,
                        (string[])null);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the base name without the instance suffix and are not
                // rethrown.
                LogsCyviRel.Write(LogLevels.Error,
                    serviceName, 
                    LogTypesService.StartError,
                    new string[] { ex.Message });
            }
        }

        public static void Stop(string servicename)
        {
            Stop(servicename, string.Empty);
        }

        public static void Stop(string serviceName, string instanceName)
        {
            string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;
            string fullServiceName = serviceName + instanceNameExtension;

            var state = GetServiceState(fullServiceName);

            using (ServiceController serviceController = new ServiceController(fullServiceName))
            {
                // Stop is sent only when the service is not already stopped or stopping. A service
                // that is already stopping is simply waited on.
                if (state != ServiceStates.SERVICE_NOT_INSTALLED && state != ServiceStates.SERVICE_STOPPED && state != ServiceStates.SERVICE_STOP_PENDING)
                {
                    serviceController.Stop();
                }

                // Without a timeout, WaitForStatus blocks until the service reports Stopped.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {

                    // If the status is still not Stopped, the error is logged and raised as a
                    // TimeoutException. Start, by contrast, only logs.
                    LogsCyviRel.Write(LogLevels.Error,
                        fullServiceName, 
                        LogTypesService.StopError,
                        (string[])null);

                    throw new System.TimeoutException("Não foi possível parar o serviço '" + fullServiceName + ".'" + "\nStatus do serviço: StopPending.");
                }
                else
                {
                    LogsCyviRel.Write(LogLevels.Information,
                        fullServiceName, 
                        LogTypesService.ServiceStopped,
                        (string[])null);
                }
            }
        }

        /// <summary>
        /// A blank path falls back to the application base directory, so the service executable is
        /// expected beside this program.
        /// </summary>
        public static void Install(string serviceName, string path = "")
        {
            if (String.IsNullOrWhiteSpace(path))
                Install(serviceName, AppDomain.CurrentDomain.BaseDirectory, string.Empty);
            else Install(serviceName, path, string.Empty);
        }

        public static void Install(string serviceName, string directoryPath, string instanceName)
        {
            try
            {
                // Success means sc.exe printed something without the word "exception" or FAILED;
                // only then is the service logged as installed and started.
                bool success = ExecuteInstallServiceCommand(serviceName, directoryPath, instanceName);
                if (success)
                {
                    // The suffix is rebuilt because Start is called with the combined name and an
                    // empty instance.
                    string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;

                    // Logged under the base name even when an instance was installed.
                    LogsCyviRel.Write(LogLevels.Information, 
                        serviceName, 
                        LogTypesService.Install,
                        (string[])null);

                    Start(serviceName + instanceNameExtension);
                }
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, 
                    serviceName, 
                    LogTypesService.InstallError,
                    (string[])null);

                // Only the message is carried into the new Exception, so the original exception
                // type and stack trace do not reach the caller.
                throw new Exception(ex.Message);
            }
        }

        public static void Uninstall(string serviceName)
        {
            Uninstall(serviceName, string.Empty);
        }

        public static void Uninstall(string serviceName, string instanceName)
        {
            try
            {
                // Logged before sc.exe runs, so this entry appears even when the delete fails.
                LogsCyviRel.Write(LogLevels.Information, 
                    serviceName, 
                    LogTypesService.Uninstall,
                    (string[])null);

                // A false result is logged without the sc.exe output; only a thrown exception adds
                // a message to the log.
                if (!UninstallServiceCommand(serviceName, instanceName))
                    LogsCyviRel.Write(LogLevels.Error, 
                        serviceName, 
                        LogTypesService.UninstallError,
                        (string[])null);
            }
            catch (Exception error)
            {
                LogsCyviRel.Write(LogLevels.Error, 
                    serviceName, 
                    LogTypesService.UninstallError,
                    new string[] { error.Message });
            }
        }

        public static string GetServiceVersion(string serviceName)
        {
            switch (serviceName)
            {
                // The two base services report compile-time constants and read nothing from disk.
                case ServiceNames.CYVIREL_SERVICE:
                    return CyviRelVersion.ATUALIZADOR_SERVICE_CURRENT_VERSION;
                case ServiceNames.CYVIREL_GUARDIAN:
                    return CyviRelVersion.ATUALIZADOR_GUARDIAN_CURRENT_VERSION;
                // The newer services read their version from a text file under the application
                // directory.
                case ServiceNames.CYVIREL_GUARDIAN_NEW:
                    return GetInstalledVersion(ServiceNames.CYVIREL_GUARDIAN_NEW);
                case ServiceNames.CYVIREL_SERVICE_NEW:
                    return GetInstalledVersion(ServiceNames.CYVIREL_SERVICE_NEW);
                default:
                    // Other services are looked up through their registry entry under HKLM. A name
                    // with no entry returns null.
                    string keyPath = @"SYSTEM\CurrentControlSet\Services\" + serviceName;
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default).OpenSubKey(keyPath);
                    if (rk == null)
                        return null;

                    // ImagePath may be quoted and may carry arguments. For a quoted value, the
                    // regex group keeps only the text between the first pair of quotes.
                    string serviceLocation = rk.GetValue("ImagePath").ToString();
                    rk.Close();
                    if (serviceLocation.StartsWith("\""))
                        serviceLocation = Regex.Match(serviceLocation, "\"([^\"]+)\"").Groups[1].Value;                  
                    // An unquoted path may carry arguments after the executable.
                    else if (serviceLocation.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase) is var exeIndex && exeIndex > 0)
                        serviceLocation = serviceLocation.Substring(0, exeIndex + 4);

                    // Variables such as %SystemRoot% are expanded before the version resource is
                    // read. FileVersion is null when the file has no version resource.
                    return FileVersionInfo.GetVersionInfo(Environment.ExpandEnvironmentVariables(serviceLocation)).FileVersion;
            }
        }

        /// <summary>
        /// Reads the first line of a version file in the Service or Guardian subfolder of the
        /// application base directory. A missing file yields "0.0.0".
        /// </summary>
        private static string GetInstalledVersion(string serviceName)
        {
            try
            {
                string versionTxt = "";
                string fullPath = "";

                // Names other than the two new services leave fullPath empty. File.Exists returns
                // false for an empty string, so those names also return "0.0.0".
                switch (serviceName)
                {
                    case ServiceNames.CYVIREL_SERVICE_NEW:

                        versionTxt = "CyviRelServiceVersion.txt";
                        fullPath = AppDomain.CurrentDomain.BaseDirectory + "Service\\" + versionTxt;

                        break;
                    case ServiceNames.CYVIREL_GUARDIAN_NEW:

                        versionTxt = "CyviRelGuardianVersion.txt";
                        fullPath = AppDomain.CurrentDomain.BaseDirectory + "Guardian\\" + versionTxt;                        

                        break;
                }

                if (!System.IO.File.Exists(fullPath))
                {
                    return "0.0.0";
                }

                string[] versionNumber = System.IO.File.ReadAllLines(fullPath);
                // An empty file makes index 0 throw. The catch logs that event and rethrows the
                // exception unchanged.
                return versionNumber[0].Trim();
            }
            catch (Exception)
            {
                LogsCyviRel.Write(LogLevels.Information, serviceName, LogTypes.Information, "Empty version returned with error");
                throw;
            }
        }

        /// <summary>
        /// Runs sc.exe delete on the suffixed name. All output is read before WaitForExit, which
        /// keeps a full redirected output pipe from blocking the child process.
        /// </summary>
        private static bool UninstallServiceCommand(string serviceName, string instanceName)
        {
            string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;

            using Process p = new Process();
            ProcessStartInfo pInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                LoadUserProfile = false,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = @"sc.exe",
                Verb = "runas",
                Arguments = "delete \"" + serviceName + instanceNameExtension + "\""
            };

            p.StartInfo = pInfo;
            p.Start();

            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // An empty output, one mentioning "exception" in any letter case or a FAILED one counts
            // as failure.
            return output != "" && !output.ToLower().Contains("exception") && !output.Contains("FAILED");
        }

        private static bool ExecuteInstallServiceCommand(string serviceName, string directoryPath, string instanceName)
        {
            // The executable name is the service name with underscores removed, so
            // "CyviRel_Service" expects "CyviRelService.exe".
            string serviceExeName = serviceName.Replace("_", string.Empty) + ".exe";
            // Throws before sc.exe runs when the executable is missing. Install logs this and
            // rethrows it as its own exception.
            if (!System.IO.File.Exists(System.IO.Path.Combine(directoryPath, serviceExeName)))
                throw new Exception("Não foi possível localizar o executável do serviço " + serviceName + ".\nReinstale o Atualizador utilizando a última versão do setup.");

            string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;

            using Process p = new Process();
            ProcessStartInfo pInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                LoadUserProfile = false,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                FileName = @"sc.exe",
                Verb = "runas",
                Arguments = "create \"" + serviceName + instanceNameExtension + "\" " + "start=auto " + "binpath=\"" + directoryPath + "\\" + serviceExeName + "\"",
            };

            p.StartInfo = pInfo;
            p.Start();

            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // The same text test as for delete: non-empty output without "exception" or FAILED
            // counts as created.
            return output != "" && !output.ToLower().Contains("exception") && !output.Contains("FAILED");
        }        

        public static bool ServiceExists(string serviceName, string instanceName = "")
        {
            string instanceNameExtension = string.IsNullOrWhiteSpace(instanceName) ? string.Empty : "_" + instanceName;

            // Existence is checked against sc.exe's list of all services, not through
            // ServiceController.
            return FindService(serviceName + instanceNameExtension) != null;
        }

        /// <summary>
        /// Lists every service with sc queryex and keeps lines containing the name in any letter
        /// case. It joins them with colons, strips the SERVICE_NAME labels and splits on colons.
        /// Returns the first piece whose trimmed text equals the name exactly, or null.
        /// </summary>
        private static string FindService(string serviceName)
        {
            using var process = Process.Start(
                new ProcessStartInfo(@"sc.exe")
                {
                    Arguments = "queryex type=service state=all",
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                });
            var lines = process.StandardOutput.ReadToEnd()
                .Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Where(line => line.IndexOf(serviceName, StringComparison.OrdinalIgnoreCase) >= 0);
            var output = string.Join(":", lines);

            // For example, "SERVICE_NAME: Svc" becomes ": Svc", which splits into "" and " Svc". "
            // Svc" matches after trimming and is returned with its leading space, which
            // ServiceExists ignores because it only checks for null.
            return output.Replace("\r\n", "").Replace("SERVICE_NAME", "").Split(':')
                .FirstOrDefault(x => x.Trim().Equals(serviceName));
        }
    }
}
