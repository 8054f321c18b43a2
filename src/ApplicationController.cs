/*
 * Coordinates one updater host. It holds the current Server record, keeps that record's id in
 * Application.config, and passes database, project, backup and version changes to
 * ServerController, reloading Server after most writes. The constructor forces TLS 1.2, then reads
 * the stored id and loads the matching Server or an empty one, so later calls all work on that
 * shared instance. Updates run in two phases: each distinct project id's package is downloaded and
 * unzipped once, then each client project is updated or reinstalled through ProjectHandlerFactory.
 * It also checks, installs and restarts the Windows services, backs up databases and uploads the
 * archives.
 */
using PelsaRel.ApiClient.Commands;
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Functions;
using PelsaRel.Handlers;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRel
{
    public class ApplicationController
    {
        /// <summary>
        /// Backing field for Instancia. It is filled the first time that getter runs.
        /// </summary>
        private static ApplicationController instancia;
        public ApplicationController()
        {
            // Sets TLS 1.2 for the whole process before any controller is created, so later HTTPS
            // calls made through ServicePointManager use it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServerController = new ServerController();
            ProjectHandler = new ProjectHandler();
            // Must run after ServerController is assigned, because ConfigureApplication looks up
            // the stored server through it.
            ConfigureApplication();
        }

        public static ApplicationController Instancia
        {
            get
            {
                // Creates the controller on first access and caches it, so later reads return the
                // same instance and its loaded Server.
                var applicationController = instancia ?? new ApplicationController();
                instancia = applicationController;
                return applicationController;
            }
        }

        public ServerController ServerController { get; }

        public ProjectHandler ProjectHandler { get; }

        /// <summary>
        /// Only SetServer assigns this, and it may hold an empty Server whose Id is blank until the
        /// first save.
        /// </summary>
        public Server Server { get; private set; }

        public Server GetServer(string id)
        {
            return ServerController.GetServer(id);
        }

        internal static System.Configuration.Configuration GetConfigurationManagerDefault()
        {
            // Maps a file named Application.config in the application's base directory, so
            // settings are read from there rather than the executable's default config.
            var configFile = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.BaseDirectory + "\\Application.config" };
            return ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
        }

        private void ConfigureApplication()
        {
            // Falls back to an empty Server when no id is stored or the stored id no longer
            // resolves. IsNewServer then reports true.
            var server = new Server();
            var serverId = GetApplicationID();
            if (!string.IsNullOrEmpty(serverId))
            {
                server = ServerController.GetServer(serverId) ?? server;
            }
            SetServer(server);
        }

        private string NewServer(DataBase dataBase)
        {
            // Returns the id ServerController assigns to the new record, which SaveServer then
            // uses to reload.
            return ServerController.CreateNewServer(Server, dataBase);
        }

        private void AddDatabase(DataBase dataBase)
        {
            ServerController.AddDataBase(Server.Id, dataBase);
        }

        public void RemoveDatabase(DataBase dataBase)
        {
            ServerController.RemoveDatabase(Server.Id, dataBase.Id);
        }

        public bool IsNewServer()
        {
            return string.IsNullOrWhiteSpace(Server?.Id);
        }

        public void SetServer(Server server)
        {
            // Only a non-blank id is written to config, so installing an empty Server, such as
            // after a failed lookup, leaves the stored id as it was.
            if (!string.IsNullOrWhiteSpace(server?.Id))
            {
                SetServerId(server?.Id);
            }

            Server = server;
        }

        public void ValidaStatusServico()
        {
            // The states stored on Server are the ones read here, before any restart attempt
            // below, and these are what get sent at the end.
            Server.SetUpdaterStatus(ServicesController.GetServiceState(ServiceNames.CYVIREL_SERVICE));
            Server.SetGuardianStatus(ServicesController.GetServiceState(ServiceNames.CYVIREL_GUARDIAN));
            // A service in either the paused or the stopped state is started. Any other state,
            // including not installed, is left alone.
            if (Server.UpdaterStatus.Equals(ServiceStates.SERVICE_PAUSED) || Server.UpdaterStatus.Equals(ServiceStates.SERVICE_STOPPED))
            {
                ServicesController.Start(ServiceNames.CYVIREL_SERVICE, "");
            }

            if (Server.GuardianStatus.Equals(ServiceStates.SERVICE_PAUSED) || Server.GuardianStatus.Equals(ServiceStates.SERVICE_STOPPED))
            {
                ServicesController.Start(ServiceNames.CYVIREL_GUARDIAN, "");
            }

            ServerController.UpdateServicesStatus(Server);
        }

        /// <summary>
        /// Only logs a warning for each missing executable. It neither throws nor stops the caller.
        /// </summary>
        public void ValidaArquivoServicos()
        {
            var path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            if (!File.Exists(path + "/CyviRelService.exe"))
            {
                LogsCyviRel.Write(LogLevels.Warning, "CyviRelService.exe", LogTypesService.NotFound, "Executável do serviço CyviRelService não encontrado");
            }
            if (!File.Exists(path + "/CyviRelGuardian.exe"))
            {
                LogsCyviRel.Write(LogLevels.Warning, "CyviRelGuardian.exe", LogTypesService.NotFound, "Executável do serviço CyviRelGuardian não encontrado");
            }
        }

        public string GetApplicationID()
        {
            var config = GetConfigurationManagerDefault();
            // On first run the key is created with an empty value and saved, so later reads never
            // find it missing. An empty return means no server has been registered yet.
            if (config.AppSettings.Settings["server_id"] == null)
            {
                config.AppSettings.Settings.Add("server_id", string.Empty);
                config.Save(ConfigurationSaveMode.Minimal);
            }
            return config.AppSettings.Settings["server_id"].Value;
        }

        public void SetServerId(string serverId)
        {
            var config = GetConfigurationManagerDefault();
            // Adds or overwrites server_id, then saves with Minimal mode, which writes only the
            // changed settings.
            if (config.AppSettings.Settings["server_id"] == null)
            {
                config.AppSettings.Settings.Add("server_id", serverId);
            }
            else
            {
                config.AppSettings.Settings["server_id"].Value = serverId;
            }
            config.Save(ConfigurationSaveMode.Minimal);
        }

        public void RefreshServer(string id)
        {
            var server = ServerController.GetServer(id);
            // An id that resolves to nothing installs an empty Server, which makes IsNewServer
            // true again.
            SetServer(server ?? new Server());
        }

        public bool IsValidToSave(DataBase dataBase)
        {
            // Returns true when no database is registered, or when none matches on server, name
            // and user (case-insensitive) plus password (case-sensitive). For example, an existing
            // SRV1/Base/sa with password Abc blocks srv1/base/SA with Abc, but not with abc.
            return Server.DataBases == null || Server.DataBases.Count == 0 || !Server.DataBases.Any(x => x.ToShow().Server.ToLower().Equals(dataBase.ToShow().Server.ToLower())
                                                                                                         && x.ToShow().Name.ToLower().Equals(dataBase.ToShow().Name.ToLower())
                                                                                                         && x.ToShow().User.ToLower().Equals(dataBase.ToShow().User.ToLower())
                                                                                                         && x.ToShow().Password.Equals(dataBase.ToShow().Password));
        }

        public void SaveServer(DataBase dataBase)
        {
            // The id is read before the branch because, for a new server, NewServer replaces it
            // with the id just created.
            var serverId = Server.Id;
            if (IsNewServer())
            {
                serverId = NewServer(dataBase);
            }
            else
            {
                AddDatabase(dataBase);
            }

            // Reloads from ServerController so Server reflects the persisted record. For a new
            // server, this also stores the new id in config through SetServer.
            RefreshServer(serverId);
        }

        public string GetServerIdFromUnidades(IEnumerable<int> collection)
        {
            // Looks up the server that owns the given units and makes it current. If none matches,
            // Server becomes empty.
            var id = ServerController.GetServerIdFromUnidades(collection);
            RefreshServer(id);
            return id;
        }

        public string GetServerFromIdUserDomain(string value)
        {
            // Same reload pattern as above, keyed by the user-domain value instead of units.
            var id = ServerController.GetServerFromIdUserDomain(value);
            RefreshServer(id);
            return id;
        }

        public bool ProjectIsUpdated(string projectName, string currentVersion)
        {
            // Any failure here, such as an unparseable version string, is rethrown with the
            // project name prefixed. The original exception type and stack are not carried over.
            try
            {
                var lastVersion = ProjectHandler.GetLastVersion(projectName);
                LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, "ProjectIsUpdated(projectName, currentVersion) => lastVersion: " + lastVersion);
                if (lastVersion == "")
                {
                    LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, "ProjectIsUpdated(projectName, currentVersion) => lastVersion: EMPTY VERSION");
                    // An empty published version is replaced by ProjectHandler's fallback so the
                    // Version constructor below still gets a parseable string.
                    lastVersion = ProjectHandler.emptyVersion;
                }
                var ultimaVersaoInstalada = new Version(lastVersion);
                LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, $"ProjectIsUpdated(projectName, currentVersion) => ultimaVersaoInstalada: {ultimaVersaoInstalada}");

                var versaoInstalada = new Version(currentVersion);
                LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, $"ProjectIsUpdated(projectName, currentVersion) => versaoInstalada: {versaoInstalada}");

                // The comparison is numeric per component. Installed 1.10.0 against published
                // 1.2.0 compares 10 with 2, so the result is true. Installed equal to published
                // also counts as updated.
                var atualizado = versaoInstalada.CompareTo(ultimaVersaoInstalada) >= 0;
                LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, $"ProjectIsUpdated(projectName, currentVersion) => atualizado: {atualizado}");

                LogsCyviRel.Write(LogLevels.Information, "Atualizador", LogTypes.Information, $"ultimaVersaoPublicada:{lastVersion} versaoInstalada:{versaoInstalada} = {atualizado}");

                return atualizado;
            }
            catch (Exception e)
            {
                throw new Exception(projectName + ": " + e.Message);
            }
        }

        public bool UpdateLastCheck()
        {
            // Updates the in-memory timestamp as well as the stored one, so the UI sees the new
            // check time without a reload.
            Server.SetLastCheck(DateTime.Now);
            return ServerController.UpdateLastCheck(Server.Id, DateTime.Now);
        }

        public bool UpdateServerNickname(string nickname)
        {
            return ServerController.UpdateServerNickname(Server.Id, nickname);
        }

        public bool AddProject(ClientProject project)
        {
            // Like the project and database methods below, it writes through ServerController with
            // the current Server.Id, then reloads Server so its collections match what was stored.
            // The returned flag is the write result, not the reload result.
            var added = ServerController.AddProject(Server.Id, project);
            RefreshServer(Server.Id);
            return added;
        }

        public bool UpdateProject(ClientProject project)
        {
            var updated = ServerController.UpdateProject(Server.Id, project);
            RefreshServer(Server.Id);
            return updated;
        }

        public bool RemoveProject(ClientProject project)
        {
            var removed = ServerController.RemoveProject(Server.Id, project);
            RefreshServer(Server.Id);
            return removed;
        }

        public bool UpdateDatabase(DataBase dataBase)
        {
            var updated = ServerController.UpdateDatabase(dataBase, Server.Id);
            RefreshServer(Server.Id);
            return updated;
        }

        public bool UpdateDatabaseProject(ClientProject project)
        {
            var updated = ServerController.UpdateDatabaseProject(Server.Id, project);
            RefreshServer(Server.Id);
            return updated;
        }

        public bool UpdateVersionProject(ClientProject project)
        {
            var updated = ServerController.UpdateVersionProject(Server.Id, project);
            RefreshServer(Server.Id);
            return updated;
        }

        public bool UpdateDllVersion(string dllVersion)
        {
            // Skips the write and the reload when the version is already recorded. In that case
            // false is returned, the same value a failed write gives.
            if (dllVersion != Server.DllVersion)
            {
                var updated = ServerController.UpdateDllVersion(Server.Id, dllVersion);
                RefreshServer(Server.Id);
                return updated;
            }
            return false;
        }

        public bool UpdateFormVersion(string formVersion)
        {
            // Same rule as UpdateDllVersion: an unchanged form version returns false without
            // contacting ServerController.
            if (formVersion != Server.FormVersion)
            {
                var updated = ServerController.UpdateFormVersion(Server.Id, formVersion);
                RefreshServer(Server.Id);
                return updated;
            }

            return false;
        }

        public bool TestarConexaoApi()
        {
            // Probes the API through the shared ApiController client and reports whether it
            // answered as online.
            return ApiController.Instance.ApiClient.ApiEstaOnline();
        }

        public bool SaveRotinaBackup(BackupSettings backup, string dataBaseId)
        {
            var saved = ServerController.SaveNewBackupConfig(Server.Id, dataBaseId, backup);
            RefreshServer(Server.Id);
            return saved;
        }

        public string BackupDataBase(DataBase db)
        {
            // Uses the id stored in Application.config rather than Server.Id, so it works even
            // when Server has not been reloaded.
            var serverId = GetApplicationID();
            return DataBaseController.Backup(db, serverId);
        }

        public void MoveBackup(DataBase db, string backupName)
        {
            // Moves the named backup between the database's backup directory and its temporary
            // directory, as set in its BackupSettings.
            FilesController.MoveBackup(db.BackupSettings.Directory, db.BackupSettings.TempDirectory, backupName);
        }

        public string CompressFile(string Directory)
        {
            // Only the extension changes: D:\tmp\base.bak becomes D:\tmp\base.zip. A path with no
            // extension gets .zip appended.
            var compressedFile = Path.ChangeExtension(Directory, ".zip");
            FilesController.CompressFile(Directory, compressedFile);
            return compressedFile;
        }

        public async Task<bool> UploadBackup(string fileDirectory, DateTime executedAt, string executedBy)
        {
            var fileInfo = new FileInfo(fileDirectory);
            var serverId = GetApplicationID();
            // The database id is the text before the first underscore in the file name.
            // C:\bk\abc_full.zip gives file name abc_full.zip, database id abc, and object name
            // backup/abc/abc_full.zip.
            var fileName = fileDirectory.Split('\\', '/').LastOrDefault();
            var dataBaseId = fileName.Split('_').FirstOrDefault();
            var name = "backup/" + dataBaseId + "/" + fileName;
            B2UploadOutput file;
            // Files of at least this many bytes go through the large-file upload path. Smaller
            // ones use the single upload.
            if (fileInfo.Length >= 5261334528L)
            {
                file = await ServerController.UploadLargeFile(name, fileDirectory);
            }
            else
            {
                file = await ServerController.UploadFile(name, fileDirectory);
            }
            // Records the backup under the uploaded file's name, as returned by the storage
            // service, rather than the local path.
            return ServerController.NewBackup(dataBaseId, executedAt, executedBy, file.FileName, serverId);
        }

        public async Task AtualizarTodosAsync(CancellationToken cancellationToken = default)
        {
            // This overload clears the IIS cache by default. AtualizarSelecionadosAsync, by
            // contrast, passes false.
            await AtualizarTodosAsync(true, cancellationToken);
        }
        public async Task AtualizarTodosAsync(bool limparCacheIIS, CancellationToken cancellationToken = default)
        {
            // Empties the certificate download folder first so the certificate step below fetches
            // a fresh copy.
            FilesController.Clean(PathTypes.DOWNLOAD, "certificados");
            IEnumerable<ClientProject> certificadoExpirado = Server.GetProjectsWithExpiredCertificate();
            await AtualizarCertificadoSSLAsync(certificadoExpirado);

            // Keeps only projects whose handler reports them out of date. They are ordered by
            // ascending Priority, so lower values update first.
            List<ClientProject> projetos = Server.Projects.Where(projeto =>
            {
                var projectHandle = new ProjectHandlerFactory(Server, projeto);
                return !projectHandle.IsUpdated();
            }

            ).OrderBy(projeto => projeto.Priority).ToList();

            await AtualizarProjetos(limparCacheIIS, projetos, cancellationToken);
        }

        public async Task AtualizarSelecionadosAsync(IEnumerable<ClientProject> projetos, CancellationToken cancellationToken = default)
        {
            // Only the selected projects with expired certificates get new bindings. The cache
            // flag is false, so IIS is never cleared from this path.
            await AtualizarCertificadoSSLAsync(projetos.Where(p => p.IsCertificateExpired()));
            await AtualizarProjetos(false, projetos, cancellationToken);
        }

        public async Task AtualizarProjetos(bool limparCacheIIS, IEnumerable<ClientProject> projetos, CancellationToken cancellationToken = default)
        {
            // An empty collection returns early, so no download or cache clear happens.
            if (projetos != null && !projetos.Any())
            {
                return;
            }

            // Several client projects can share one ProjectID, for example one per database.
            // Grouping means each package is downloaded and unzipped only once.
            var resumoProjetosDesatualizados = projetos.GroupBy(projeto => projeto.ProjectID).Select(projeto => projeto.Key);

            foreach (string projeto in resumoProjetosDesatualizados)
            {
                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Removendo arquivos de atualizações passadas");
                FilesController.Clean(PathTypes.DOWNLOAD, projeto);
                FilesController.LimparArquivosDeAtualizacao(PathTypes.DOWNLOAD, projeto);

                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Baixando arquivo de atualização");
                await FilesController.DownloadAsync(projeto);

                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Descompactando arquivo de atualização");
                // An unzip failure is only logged. The update loop below still runs for those
                // projects.
                var diagnostico = await FilesController.UnzipAsync(projeto) ? "Arquivo de atualização descompactado" : "O arquivo de atualização não foi descompactado";
                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, diagnostico);
            }


            // Projects are updated one at a time, in the order given. Each update is awaited
            // before the next starts, and the token is passed to each update.
            foreach (ClientProject projeto in projetos)
            {
                LogsCyviRel.Write(LogLevels.Information, projeto.ProjectID + " (" + projeto.DataBase + ")", LogTypes.Information, "Iniciando processo de atualização");
                var handle = new ProjectHandlerFactory(Server, projeto);
                await handle.UpdateAsync(cancellationToken);
            }

            if (limparCacheIIS)
            {
                // The cache is cleared at most once, and only when the integration service was
                // among the projects just updated.
                if (resumoProjetosDesatualizados.Any(projeto => projeto == Constantes.ClientProjectsTypes.INTEGRA_SERVICE.Id))
                {

                    LogsCyviRel.Write(LogLevels.Information, Constantes.ClientProjectsTypes.INTEGRA_SERVICE.Id, LogTypes.Information, "Realizando limpeza de cache do IIS");
                    AppCmd.ClearIISCache();
                }
            }
        }

        public async Task AtualizarCertificadoSSLAsync(IEnumerable<ClientProject> projetos)
        {
            // An empty collection returns before downloading, so the certificate is fetched only
            // when some project needs it.
            if (projetos != null && !projetos.Any())
            {
                return;
            }

            await FilesController.DownloadCertificateAsync(CertificateController.NOME_PROJETO, CertificateController.NOME_CERTIFICADO_SSL);

            // The certificate is installed once on the machine, then each project's binding on its
            // subdomain port is removed and re-added to pick it up.
            AppCmd.InstallCert(CertificateController.NOME_CERTIFICADO_SSL);
            foreach (ClientProject projeto in projetos)
            {
                try
                {
                    // Any exception in this block, including one from a project that is not an
                    // APIClientProject, is logged and the loop moves on to the next project.
                    var apiClientProject = projeto as APIClientProject;
                    LogsCyviRel.Write(LogLevels.Information, projeto.ProjectID + " (" + projeto.DataBase + ")", LogTypes.Information, "Atualizando certificado");
                    AppCmd.RemoveCert(apiClientProject.SubdomainPort);
                    AppCmd.AddNewCert(apiClientProject.SubdomainPort);
                }
                catch (Exception ex)
                {
                    LogsCyviRel.Write(LogLevels.Error, projeto.ProjectID + " (" + projeto.DataBase + ")", LogTypes.Error, ex.Message);
                }
            }
        }

        public async Task ReinstalarSelecionadosAsync(IEnumerable<ClientProject> projetos, CancellationToken cancellationToken = default)
        {
            await ReinstalarProjetos(projetos, cancellationToken);
        }

        public async Task ReinstalarProjetos(IEnumerable<ClientProject> projetos, CancellationToken cancellationToken = default)
        {
            if (projetos != null && !projetos.Any())
            {
                return;
            }

            // Downloads and unzips each distinct package once, the same as AtualizarProjetos,
            // before any project is reinstalled.
            var resumo = projetos.GroupBy(projeto => projeto.ProjectID).Select(projeto => projeto.Key);
            foreach (var projeto in resumo)
            {
                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Removendo arquivos de atualizações passadas");
                FilesController.Clean(PathTypes.DOWNLOAD, projeto);
                FilesController.LimparArquivosDeAtualizacao(PathTypes.DOWNLOAD, projeto);

                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Baixando arquivo de atualização");
                await FilesController.DownloadAsync(projeto);

                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, "Descompactando arquivo de atualização");
                var diagnostico = await FilesController.UnzipAsync(projeto) ? "Arquivo de atualização descompactado" : "O arquivo de atualização não foi descompactado";
                LogsCyviRel.Write(LogLevels.Information, projeto, LogTypes.Information, diagnostico);
            }


            foreach (var projeto in projetos)
            {
                LogsCyviRel.Write(LogLevels.Information, projeto.ProjectID + " (" + projeto.DataBase + ")", LogTypes.Information, "Iniciando processo de atualização");
                var handle = new ProjectHandlerFactory(Server, projeto);
                // ReInstall runs on a thread-pool task, and each task is awaited before the next.
                // The token only stops a task that has not started yet.
                await Task.Factory.StartNew(() => handle.ReInstall(), cancellationToken);
            }
        }

        public void InstallNewServices()
        {
            // The new services depend on the .NET 8 runtime, so it is downloaded and installed
            // first if missing.
            var net8 = new RuntimeNet8();
            if (!net8.IsInstalled)
            {
                RuntimeManager.DownloadAndInstall(net8);
            }

            var clientProject = IdProjetos.Service;
            var directory = AppDomain.CurrentDomain.BaseDirectory + "Service";
            var serviceStatus = ServicesController.GetServiceState(ServiceNames.CYVIREL_SERVICE_NEW);
            // The new service is refreshed when it is behind the latest published version or not
            // installed at all. An unparseable version makes ProjectIsUpdated throw, which stops
            // this method.
            if (!ProjectIsUpdated(clientProject, ServicesController.GetServiceVersion(ServiceNames.CYVIREL_SERVICE_NEW)) || serviceStatus == ServiceStates.SERVICE_NOT_INSTALLED)
            {
                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Removendo arquivos de atualizações passadas");
                FilesController.Clean(PathTypes.DOWNLOAD, clientProject);
                FilesController.LimparArquivosDeAtualizacao(PathTypes.DOWNLOAD, clientProject);

                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Baixando arquivo de atualização");
                FilesController.Download(clientProject);

                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Descompactando arquivo de atualização");
                var diagnostico = FilesController.Unzip(clientProject) ? "Arquivo de atualização descompactado" : "O arquivo de atualização não foi descompactado";
                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, diagnostico);
                // Copies the unzipped files into the service folder under the base directory,
                // skipping the files this project type lists as ignored, before the service is
                // installed from that folder.
                FilesController.ReplaceFiles(clientProject, directory, Constantes.ClientProjectsTypes.GetIgnoredFilesToUpdate(clientProject));
                ServicesController.Install(ServiceNames.CYVIREL_SERVICE_NEW, directory);
            }

            clientProject = IdProjetos.Guardian;
            directory = AppDomain.CurrentDomain.BaseDirectory + "Guardian";
            serviceStatus = ServicesController.GetServiceState(ServiceNames.CYVIREL_GUARDIAN_NEW);
            // Same steps for the guardian service, using its own folder and service name.
            if (!ProjectIsUpdated(clientProject, ServicesController.GetServiceVersion(ServiceNames.CYVIREL_GUARDIAN_NEW)) || serviceStatus == ServiceStates.SERVICE_NOT_INSTALLED)
            {
                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Removendo arquivos de atualizações passadas");
                FilesController.Clean(PathTypes.DOWNLOAD, clientProject);
                FilesController.LimparArquivosDeAtualizacao(PathTypes.DOWNLOAD, clientProject);

                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Baixando arquivo de atualização");
                FilesController.Download(clientProject);

                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, "Descompactando arquivo de atualização");
                var diagnostico = FilesController.Unzip(clientProject) ? "Arquivo de atualização descompactado" : "O arquivo de atualização não foi descompactado";
                LogsCyviRel.Write(LogLevels.Information, clientProject, LogTypes.Information, diagnostico);
                FilesController.ReplaceFiles(clientProject, directory, Constantes.ClientProjectsTypes.GetIgnoredFilesToUpdate(clientProject));
                ServicesController.Install(ServiceNames.CYVIREL_GUARDIAN_NEW, directory);
            }

            // Finishes by checking the service states and starting any that are paused or stopped,
            // then recording them on the server.
            ValidaStatusServico();
        }

        public void GetLocalIpAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            // Takes the first IPv4 address resolved for the local host name and stores it on the
            // current server. Nothing is returned to the caller.
            var hostAddress = host.AddressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork).ToString();
            ServerController.UpdateServerIp(Server.Id, hostAddress);
        }
    }
}
