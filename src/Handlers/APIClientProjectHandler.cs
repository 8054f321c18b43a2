/*
 * Runs the IIS-side lifecycle of client API projects. Install, edit, update and uninstall hooks
 * create or remove the site, its HTTP and HTTPS bindings and certificates, firewall ports and a
 * companion worker service. Database setup branches on ProjectID: ONPREMISES gets a freshly
 * written JSON settings file with encrypted values, while MOBILE_WEB_API and INTEGRA_SERVICE get
 * matching key lines rewritten inside XML-style config files. The before-update hooks stop the
 * site and worker, and the after-update hooks restart them and reapply config. Server data comes
 * from the shared ApplicationController singleton.
 */
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Functions;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRel.Handlers
{
    public class APIClientProjectHandler : ClientProjectHandler
    {
        /// <summary>
        /// Application-wide singleton whose Server supplies the database list and the User value
        /// that drive every config and worker-service decision below.
        /// </summary>
        private readonly ApplicationController controller;

        public APIClientProjectHandler()
        {
            controller = ApplicationController.Instancia;
        }

        /// <summary>
        /// Stamps version and update time on any project, then builds IIS state only for an exact
        /// APIClientProject. Port 0 means the site exists only on the HTTPS subdomain port;
        /// otherwise it is created on Port over HTTP and, with UseSubdomain, gets an extra HTTPS
        /// binding. In that case isSiteCreated holds the binding result, replacing the
        /// site-creation result. A false result skips all later steps, with no rollback of what was
        /// already done.
        /// </summary>
        public override bool AfterInstall(ClientProject project)
        {
            project.SetCurrentVersion(GetInstalledVersion(project));
            project.SetLastUpdate(DateTime.Now);

            if (project.GetType() == typeof(APIClientProject))
            {
                APIClientProject apiProject = (APIClientProject)project;
                bool isSiteCreated = false;

                if (apiProject.Port == 0)
                {
                    // The certificate callback ignores its result, so site creation goes ahead
                    // whether or not the certificate was installed.
                    CertificateController.InstallCertificate(apiProject, (bool res) => { });
                    isSiteCreated = AppCmd.CreateSite(apiProject.SiteName, apiProject.SubdomainPort, apiProject.DirectoryPath, true, apiProject.SubdomainName);

                    // In this branch the certificate is attached to the port only when site
                    // creation returned true.
                    if (isSiteCreated)
                        AppCmd.AddNewCert(apiProject.SubdomainPort);
                }
                else
                {
                    isSiteCreated = AppCmd.CreateSite(apiProject.SiteName, apiProject.Port, apiProject.DirectoryPath, false, "");

                    if (apiProject.UseSubdomain)
                    {
                        CertificateController.InstallCertificate(apiProject, (bool res) => { });
                        isSiteCreated = AppCmd.AddHttpsSiteBinding(apiProject.SiteName, apiProject.SubdomainPort, apiProject.SubdomainName);

                        AppCmd.AddNewCert(apiProject.SubdomainPort);
                    }
                }

                if (isSiteCreated)
                {
                    // Ports opened, for example: Port 0 and SubdomainPort 8443 gives {8443}; Port
                    // 80 with a subdomain gives {80, 8443}; Port 80 without one gives {80}.
                    if (apiProject.UseSubdomain)
                        if (apiProject.Port == 0)
                            AppCmd.OpenTCPPorts(new int[] { apiProject.SubdomainPort });
                        else
                            AppCmd.OpenTCPPorts(new int[] { apiProject.Port, apiProject.SubdomainPort });
                    else
                        AppCmd.OpenTCPPorts(new int[] { apiProject.Port});

                    // Config is written only after the site exists and its ports are open, and
                    // only on this success path.
                    ConfigProjectDataBase(controller.Server, apiProject);

                    // The worker service is installed for ONPREMISES only when Server.User is
                    // empty. That is the same condition written as isServicePrincipalUser in the
                    // JSON settings.
                    if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                        if (string.IsNullOrEmpty(controller.Server.User))
                            ServicesController.Install(ServiceNames.ONPREMISES_INSIDE_WORKER, project.DirectoryPath, apiProject.SiteName);

                    // Registers the DLL found at DllFuncoes.Diretorio under the project directory.
                    // AfterUpdate and AfterUpdateAsync repeat this step.
                    if (project.ProjectID.Equals(ClientProjectsTypes.INTEGRA_SERVICE.Id, StringComparison.OrdinalIgnoreCase))
                        AppCmd.RegistraDll(Path.Combine(project.DirectoryPath, DllFuncoes.Diretorio));
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// IntegraChildProject passes straight through; any other type is cast to APIClientProject.
        /// For ONPREMISES the site's worker service is removed first, then the IIS site. The result
        /// is the RemoveSite outcome only.
        /// </summary>
        public override bool AfterUninstall(ClientProject project)
        {
            if (project.GetType() == typeof(IntegraChildProject))
                return true;

            APIClientProject apiProject = (APIClientProject)project;

            if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName))
                    ServicesController.Uninstall(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName);

            bool validation = AppCmd.RemoveSite(apiProject.SiteName);

            return validation;
        }

        /// <summary>
        /// Order matters. BeforeEdit must succeed before any IIS change. AfterEdit runs with
        /// updateDatabase false, so config is rewritten only when the DataBase id changed, and its
        /// return value is ignored. Status is then retested against the live configuration before
        /// the project is saved. Both failure paths report the same message.
        /// </summary>
        public override void Edit(ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        {
            if (!BeforeEdit(project))
            {
                finishEvent.Invoke(false, "Erro ao salvar dados na nuvem");
                return;
            }

            AfterEdit(project, false);

            project.Status = ProjectController.TestarConfiguracaoProjeto(project, controller.Server);

            progress?.Invoke($"Salvando Informações na Nuvem", 90);
            if (!SaveEditedProject(project))
            {
                finishEvent.Invoke(false, "Erro ao salvar dados na nuvem");
                return;
            }

            progress?.Invoke("Edição de projeto concluída", 100);
            finishEvent.Invoke(true, "Sucesso");
        }

        /// <summary>
        /// Non-API types pass through. For ONPREMISES the site's worker is stopped before the site
        /// itself, and the result reflects StopSite alone.
        /// </summary>
        public override bool BeforeUninstall(ClientProject project)
        {
            if (project.GetType() != typeof(APIClientProject))
                return true;

            APIClientProject apiProject = (APIClientProject)project;

            if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName))
                    ServicesController.Stop(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName);

            bool validation = AppCmd.StopSite(apiProject.SiteName);

            return validation;
        }

        /// <summary>
        /// Diffs the edited project against its OriginalState snapshot, which must also be an
        /// APIClientProject. Steps run in this order: database config, site rename, domain port,
        /// then subdomain.
        /// </summary>
        public override bool AfterEdit(ClientProject project, bool updateDatabase)
        {
            project.SetLastUpdate(DateTime.Now);

            if (project.GetType() != typeof(APIClientProject))
                return true;

            APIClientProject newProject = (APIClientProject)project;
            APIClientProject oldProject = (APIClientProject)newProject.OriginalState;

            //Configuracao banco de dados (alteracao name/ipbanco)
            if (updateDatabase || newProject.DataBase != oldProject.DataBase)
                ConfigProjectDataBase(controller.Server, newProject);

            //Alteracao Nome do site
            if (newProject.SiteName != oldProject.SiteName)
                AppCmd.ChangeSiteName(oldProject.SiteName, newProject.SiteName);

            //Alteracao porta do dominio
            if (newProject.Port != oldProject.Port)
            {
                // The new port, plus the subdomain port when in use, is opened after the binding
                // changes. Old ports are not closed.
                AppCmd.ChangeDomainPort(newProject.SiteName, oldProject.Port, newProject.Port);

                if (newProject.UseSubdomain)
                    AppCmd.OpenTCPPorts(new int[] { newProject.Port, newProject.SubdomainPort });
                else
                    AppCmd.OpenTCPPorts(new int[] { newProject.Port });
            }

            // With the subdomain turned off, the old subdomain binding and certificate are removed
            // using the old values, whether or not the old project had a subdomain. The method
            // then returns early.
            if (!newProject.UseSubdomain)
            {
                AppCmd.RemoveSubdomain(oldProject.SiteName, oldProject.SubdomainName, oldProject.SubdomainPort);
                AppCmd.RemoveCert(oldProject.SubdomainPort);

                return true;// Não precisa seguir com a alteração do subdominio
            }

            //Projeto antigo sem subdominio e novo com subdominio, ativa o SSL
            if (newProject.Port != 0 && !oldProject.UseSubdomain && newProject.UseSubdomain)
            {
                AppCmd.AddHttpsSiteBinding(newProject.SiteName, newProject.SubdomainPort, newProject.SubdomainName);
                return true;// Não precisa seguir com a alteração do subdominio
            }

            //Alterar nome subdominio
            if (newProject.SubdomainName != oldProject.SubdomainName)
                AppCmd.ChangeSubDomainNameAndSubdomainPort(newProject.SiteName, oldProject.SubdomainName, oldProject.SubdomainPort, newProject.SubdomainName, newProject.SubdomainPort);
            //Alterar porta subdominio
            else if (newProject.SubdomainPort != oldProject.SubdomainPort)
                AppCmd.ChangeSubDomainNameAndSubdomainPort(newProject.SiteName, oldProject.SubdomainName, oldProject.SubdomainPort, newProject.SubdomainName, newProject.SubdomainPort);

            return true;
        }

        /// <summary>
        /// The hosting bundle check runs before the type test, so it also runs for ONPREMISES
        /// projects that are not APIClientProject. The stop is logged only on success, the worker
        /// is stopped regardless, and the result is StopSite's.
        /// </summary>
        public override bool BeforeUpdate(ClientProject clientProject)
        {
            if (clientProject.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                InstallHostingBundle();

            if (!(clientProject is APIClientProject apiProject))
                return true;

            bool validation = AppCmd.StopSite(apiProject.SiteName);

            if (validation)
                LogsCyviRel.Write(LogLevels.Information, "CyviRelService", LogTypesService.Stop, $"Site {apiProject.SiteName} parado.");

            if (clientProject.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName))
                    ServicesController.Stop(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName);

            return validation;
        }

        /// <summary>
        /// For ONPREMISES, the settings file is regenerated first when it is in an older format.
        /// Then the site is started and the worker is started by service name alone, although its
        /// existence is checked per SiteName.
        /// </summary>
        public override bool AfterUpdate(ClientProject clientProject)
        {
            if (clientProject.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                OnPremisesConfigValidation(controller.Server, clientProject);

            if (!(clientProject is APIClientProject apiProject))
                return true;

            bool validation = AppCmd.StartSite(apiProject.SiteName);

            if (validation)
                LogsCyviRel.Write(LogLevels.Information, "CyviRelService", LogTypesService.Stop, $"Site {apiProject.SiteName} iniciado.");

            if (clientProject.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName))
                    ServicesController.Start(ServiceNames.ONPREMISES_INSIDE_WORKER);

            if (clientProject.ProjectID.Equals(ClientProjectsTypes.INTEGRA_SERVICE.Id, StringComparison.OrdinalIgnoreCase))
                AppCmd.RegistraDll(Path.Combine(clientProject.DirectoryPath, DllFuncoes.Diretorio));

            return validation;
        }

        /// <summary>
        /// Gives "site:port", falling back to SubdomainPort when Port is 0. For example, SiteName
        /// "api", Port 0 and SubdomainPort 8443 give "api:8443". Non-API types give an empty
        /// string.
        /// </summary>
        public override string Details(ClientProject project)
        {
            if (project.GetType() != typeof(APIClientProject))
                return string.Empty;

            var clientProject = (APIClientProject)project;

            if (clientProject.Port == 0)
                return $"{clientProject.SiteName}:{clientProject.SubdomainPort}";
            else
                return $"{clientProject.SiteName}:{clientProject.Port}";
        }

        /// <summary>
        /// Dispatches on ProjectID; any other ID does nothing. Exceptions are logged by message
        /// only and not rethrown, so callers carry on as though the config was written.
        /// </summary>
        public void ConfigProjectDataBase(Server server, ClientProject project)
        {
            try
            {
                if(project.ProjectID.Equals(ClientProjectsTypes.INTEGRA_SERVICE.Id, StringComparison.OrdinalIgnoreCase))
                {
                    ConfigurarIntegraService(server, project);
                }
                else if(project.ProjectID.Equals(ClientProjectsTypes.MOBILE_WEB_API.Id, StringComparison.OrdinalIgnoreCase))
                {
                    ConfigurarMobileWebApi(server, project);
                }
                else if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                {
                    ConfigurarOnPremisesApi(server, project);
                }
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, "ConfigProjectDataBase", LogTypes.Error, ex.Message);
            }

            return;
        }

        /// <summary>
        /// AES-256 encryption through the Inside.Cryptography library. It is used for the JSON
        /// connection string and the monitor token.
        /// </summary>
        private static string EncryptConnection(string text)
        {
            var crypto = new Inside.Cryptography.Security(Inside.Cryptography.CryptProvider.Aes256);
            return crypto.Encrypt(text);
        }

        /// <summary>
        /// Replaces appsettings.Production.json in full. It builds a SQL connection string from the
        /// database matched by project.DataBase, encrypts it, and adds monitoring and service
        /// sections.
        /// </summary>
        private void ConfigurarOnPremisesApi(Server server, ClientProject project)
        {
            string configPath = Path.Combine(project.DirectoryPath, "appsettings.Production.json");
            var db = server.DataBases.Find(db => db.Id == project.DataBase).ToShow();

            var connection = new
            {
                connectionString = EncryptConnection($"Data Source={db.Server};User ID={db.User};Password={db.Password};Initial Catalog={db.Name};Persist Security Info=true;Connection TimeOut=0;MultipleActiveResultSets=True")
            };

            var client = new
            {
                serverName = "inside-on-premises",
                elasticAPMMonitorAddress = "https://apm.monitoring.example:443",
                elasticAPMMonitorToken = "<ELASTIC_APM_TOKEN>",
                elasticAPMRequestID = project.ClientProjectID,
                elasticMonitorAddress = "https://search.monitoring.example/",
                elasticMonitorToken = EncryptConnection("<ELASTIC_MONITOR_API_KEY>")
            };

            // Mirrors the Server.User test that decides whether the worker service is installed
            // and started.
            var service = new
            {
                isServicePrincipalUser = string.IsNullOrEmpty(server.User)
            };

            var ConfigurationSettings = new
            {
                connection = connection,
                ElasticApm = client,
                service = service
            };

            // File.CreateText truncates any existing file. A default JsonSerializer writes the
            // anonymous objects unindented, with property names exactly as declared.
            using (StreamWriter file = File.CreateText(configPath))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, ConfigurationSettings);
            }
        }

        /// <summary>
        /// Reads Web.config twice: once whole into fileConfig, then line by line. Each original
        /// line is passed to SubstringDataBaseString, which edits the full text, and the result is
        /// written back. The cast supplies MoniAddress for the conexaoMoni key.
        /// </summary>
        private void ConfigurarMobileWebApi(Server server, ClientProject project)
        {
            string configPath = Path.Combine(project.DirectoryPath, "Web.config");
            string fileConfig;
            string line;

            // The first reader is closed before the second opens the same file, so the read-only
            // line pass runs over unmodified lines while edits build up in fileConfig.
            StreamReader sr = new StreamReader(configPath);
            fileConfig = sr.ReadToEnd();
            sr.Close();

            using (sr = new StreamReader(configPath))
            {
                DataBase dataBase = server.DataBases.Find(db => db.Id == project.DataBase);

                while ((line = sr.ReadLine()) != null)
                {
                    fileConfig = SubstringDataBaseString(project.ProjectID, line, dataBase, fileConfig, ((APIClientProject)project).MoniAddress);
                }
            }

            SubstringFileText(configPath, fileConfig);
        }

        /// <summary>
        /// The presence of the .example template selects the path. The template is filled and
        /// renamed; otherwise the existing AppSettings.config is edited in place.
        /// </summary>
        private void ConfigurarIntegraService(Server server, ClientProject project)
        {
            if (File.Exists(Path.Combine(project.DirectoryPath, "AppSettings.config.example")))
                ConfigurarNovoIntegraService(server, project);
            else
                ConfigurarIntegraServiceExistente(server, project);
        }

        private void ConfigurarNovoIntegraService(Server server, ClientProject project)
        {
            string configPath = Path.Combine(project.DirectoryPath, "AppSettings.config.example");
            string newConfigPath = Path.Combine(project.DirectoryPath, "AppSettings.config");
            string fileConfig;
            string line = string.Empty;

            StreamReader sr = new StreamReader(configPath);
            fileConfig = sr.ReadToEnd();
            sr.Close();

            using (sr = new StreamReader(configPath))
            {
                DataBase dataBase = server.DataBases.Find(db => db.Id == project.DataBase);

                while ((line = sr.ReadLine()) != null)
                {
                    fileConfig = SubstringDataBaseString(project.ProjectID, line, dataBase, fileConfig, string.Empty);
                }
            }

            // The filled text goes back into the template file, which is then renamed. File.Move
            // throws if AppSettings.config already exists, and ConfigProjectDataBase catches and
            // logs that.
            SubstringFileText(configPath, fileConfig);
            File.Move(configPath, newConfigPath);
        }

        private void ConfigurarIntegraServiceExistente(Server server, ClientProject project)
        {
            string configPath = Path.Combine(project.DirectoryPath, "AppSettings.config");
            string fileConfig;
            string line;

            StreamReader sr = new StreamReader(configPath);
            fileConfig = sr.ReadToEnd();
            sr.Close();

            using (sr = new StreamReader(configPath))
            {
                DataBase dataBase = server.DataBases.Find(db => db.Id == project.DataBase);

                while ((line = sr.ReadLine()) != null)
                {
                    fileConfig = SubstringDataBaseString(project.ProjectID, line, dataBase, fileConfig, string.Empty);
                }
            }

            SubstringFileText(configPath, fileConfig);
        }

        /// <summary>
        /// Builds the key-to-value map on every call. If the line contains key="X" for a mapped
        /// key, the text between value=" and the line's last quote is replaced. For example, in
        /// `&lt;add key="servidor" value="old" /&gt;` the span "old" becomes the server name. Only
        /// the first matching key is handled per line.
        /// </summary>
        private string SubstringDataBaseString(string projectId, string line, DataBase db, string appText, string moniAddress)
        {
            Dictionary<string, string> KVPairs = new Dictionary<string, string>();

            KVPairs.Add("servidor", db.ToShow().Server);        //Nome servidor banco de dados
            KVPairs.Add("database", db.ToShow().Name);          //Nome do database
            // The user is encrypted only for INTEGRA_SERVICE. Password and connection string are
            // always passed through AppSettingsCrypt.
            KVPairs.Add("usuarioBanco", projectId == ClientProjectsTypes.INTEGRA_SERVICE.Id ? Encryption.AppSettingsCrypt(db.ToShow().User) : db.ToShow().User);         //Usuario do server do banco de dados
            KVPairs.Add("senhaBanco", Encryption.AppSettingsCrypt(db.ToShow().Password));         //Senha de acesso ao server do banco de dados
            KVPairs.Add("conexaoBanco", Encryption.AppSettingsCrypt($"Data Source={db.ToShow().Server};Initial Catalog={db.ToShow().Name};MultipleActiveResultSets=true"));
            // A null monitor address becomes empty, so a conexaoMoni line gets its value cleared.
            KVPairs.Add("conexaoMoni", moniAddress ?? "");

            foreach (var KVPair in KVPairs)
            {
                if (line.Contains($"key=\"{KVPair.Key}\""))
                {
                    int start = line.IndexOf("value=\"") + 7;
                    int end = line.LastIndexOf("\"");
                    // The old value, even an empty one, is swapped in place; the next step swaps
                    // every identical line in the whole file, not just this one.
                    string newText = line.Remove(start, end - start).Insert(start, KVPair.Value);
                    appText = appText.Replace(line, newText);
                    return appText;
                }
            }

            return appText;
        }

        /// <summary>
        /// Overwrites the whole file with the assembled text through a new StreamWriter.
        /// </summary>
        private void SubstringFileText(string path, string newtext)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                sw.Write(newtext);
            }
        }

        /// <summary>
        /// A settings file without an "ElasticApm" section is treated as an older format, deleted
        /// and rebuilt. File.ReadAllText throws if the file is missing.
        /// </summary>
        private void OnPremisesConfigValidation(Server server, ClientProject project)
        {
            string configPath = Path.Combine(project.DirectoryPath, "appsettings.Production.json");

            if (!File.ReadAllText(configPath).Contains("ElasticApm"))
            {
                File.Delete(configPath);
                ConfigurarOnPremisesApi(server, project);
            }
        }

        /// <summary>
        /// Ensures the hosting runtimes exist before ONPREMISES files are installed; always returns
        /// true.
        /// </summary>
        public override bool BeforeInstall(ClientProject project)
        {
            if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                InstallHostingBundle();

            return true;
        }

        /// <summary>
        /// Checks three runtimes in order and downloads only the missing ones. Progress is reported
        /// through _progress when set, at 5 and 9 for each missing runtime, so two missing runtimes
        /// report 5, 9, 5, 9.
        /// </summary>
        private void InstallHostingBundle()
        {
            List<Runtime> requiredRuntimes = new List<Runtime>();
            requiredRuntimes.Add(new HostingBundle5());
            requiredRuntimes.Add(new HostingBundle6());
            requiredRuntimes.Add(new HostingBundle7());

            foreach (Runtime runtime in requiredRuntimes)
            {
                if (!runtime.IsInstalled)
                {
                    _progress?.Invoke("Instalando o .NET Hosting Bundle...", 5);
                    RuntimeManager.DownloadAndInstall(runtime);
                    _progress?.Invoke(".NET Hosting Bundle instalado.", 9);
                }
            }
        }

        /// <summary>
        /// Runs the blocking steps on a pool thread. With StartNew, the token only prevents the
        /// start if it is already cancelled. For ONPREMISES the worker is stopped by bare name and
        /// again per SiteName. A failure to enable 32-bit mode is only logged and does not change
        /// the result. Any exception is logged and gives false.
        /// </summary>
        public override async Task<bool> BeforeUpdateAsync(ClientProject project, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        InstallHostingBundle();

                        if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER))
                            ServicesController.Stop(ServiceNames.ONPREMISES_INSIDE_WORKER);
                    }

                    if (!(project is APIClientProject apiProject))
                        return true;

                    if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                        if (ServicesController.ServiceExists(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName))
                            ServicesController.Stop(ServiceNames.ONPREMISES_INSIDE_WORKER, apiProject.SiteName);

                    bool validation = AppCmd.StopSite(apiProject.SiteName);

                    if (validation)
                        LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypesService.Stop, $"Site {apiProject.SiteName} parado.");

                    if (!AppCmd.Enable32Bits(apiProject.SiteName))
                        LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypesService.Config, $"Não foi possível habilitar a configuração de 32bits para o site {apiProject.SiteName}.");

                    return validation;
                }
                catch (Exception ex)
                {
                    LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Error, $"BeforeUpdateAsync {ex.Message}");
                    return false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Unlike AfterUpdate, it always reapplies database config and starts the worker for
        /// ONPREMISES only when Server.User is empty, without an existence check or settings-format
        /// check. Exceptions are logged and give false.
        /// </summary>
        public override async Task<bool> AfterUpdateAsync(ClientProject project, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    if (!(project is APIClientProject apiProject))
                        return true;

                    ConfigProjectDataBase(controller.Server, apiProject);

                    bool validation = AppCmd.StartSite(apiProject.SiteName);

                    if (validation)
                        LogsCyviRel.Write(LogLevels.Information, "CyviRelService", LogTypesService.Stop, $"Site {apiProject.SiteName} iniciado.");

                    if (project.ProjectID.Equals(ClientProjectsTypes.ONPREMISES.Id, StringComparison.OrdinalIgnoreCase))
                        if (string.IsNullOrEmpty(controller.Server.User))
                            ServicesController.Start(ServiceNames.ONPREMISES_INSIDE_WORKER);

                    if (project.ProjectID.Equals(ClientProjectsTypes.INTEGRA_SERVICE.Id, StringComparison.OrdinalIgnoreCase))
                        AppCmd.RegistraDll(Path.Combine(project.DirectoryPath, DllFuncoes.Diretorio));

                    return validation;
                }
                catch (Exception ex)
                {
                    LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Error, $"AfterUpdateAsync {ex.Message}");
                    return false;
                }
            }, cancellationToken);
        }
    }
}
