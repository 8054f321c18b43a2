/*
 * Translates between the application's server model and the remote API. GetServer builds a Server
 * with its projects and databases from the API output, and each writing method packs its arguments
 * into an input object and returns the API's answer. Every call goes through the
 * ApiController.Instance.ApiClient singleton, except the file uploads, which use
 * B2ApiController.Instance.B2Client. AddProject and UpdateProject send a project's runtime class
 * name as its type, and GetServer maps the lowercased type string back to a matching project
 * class, falling back to a plain ClientProject. The class holds only constants, no per-instance
 * state.
 */
using PelsaRel.ApiClient.Commands;
using PelsaRel.Enums;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using System.Collections.Generic;
using System.Threading.Tasks;
using APIClientProject = PelsaRel.Models.ClientProjects.APIClientProject;

namespace PelsaRel.Handlers
{


    /// <summary>
    /// Método para facilitar a comunicação com o controller de servidor
    /// </summary>
    public class ServerController
    {
        /// <summary>
        /// These equal the lowercased project class names that AddProject and UpdateProject send
        /// through SetTipo, so a project sent as APIClientProject reads back through the
        /// apiclientproject case.
        /// </summary>
        private const string APIClientProjectName = "apiclientproject";
        private const string DesktopApplicationProjectName = "desktopapplicationproject";
        private const string IntegraChildProjectName = "integrachildproject";
        private const string SetupExeProjectName = "setupexeproject";

        public ServerController()
        {
        }

        #region Métodos de Consultar

        /// <summary>
        /// Returns null both for a blank id and when the API finds no server, so callers cannot
        /// tell the two apart.
        /// </summary>
        public Server GetServer(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;

            var server = ApiController.Instance.ApiClient.GetCurrentServer(id);

            if (server == null)
                return null;

            // A missing LastCheck is replaced by the current time, so the built Server always has
            // a check date.
            var currentServer = new Server()
                .SetId(server.ServerId)
                .SetUser(server.User)
                .SetInternal(server.Internal)
                .SetLastCheck(server.LastCheck ?? System.DateTime.Now)
                .AddUnidades(server.Units)
                .SetDllVersion(server.DllVersion)
                .SetFormVersion(server.FormVersion)
                .SetServerNickname(server.ServerNickname);

            foreach (var project in server.Projects)
            {
                // A null Type becomes an empty string and, like any unknown type, falls to the
                // default case as a plain ClientProject. ToLower makes the match case-insensitive,
                // so APIClientProject and apiclientproject both select the API project.
                switch ((project.Type ?? "").ToLower())
                {
                    case APIClientProjectName:
                        currentServer.AddProject(ObterAPIClientProject(project));
                        break;
                    case DesktopApplicationProjectName:
                        currentServer.AddProject(ObterDesktopApplicationProject(project));
                        break;
                    case IntegraChildProjectName:
                        currentServer.AddProject(ObterIntegraChildProject(project));
                        break;
                    case SetupExeProjectName:
                        currentServer.AddProject(ObterSetupExeProject(project));
                        break;
                    default:
                        currentServer.AddProject(ObterClientProject(project));
                        break;
                }
            }

            foreach (var database in server.Databases)
            {
                // The database id goes through the constructor; every other field is copied by the
                // chained setters.
                var dataBase = new DataBase(database.DatabaseId)
                    .SetName(database.Name)
                    .SetPassword(database.Password)
                    .SetServer(database.Server)
                    .SetPassword(database.Password)
                    .SetUnidades(database.Units)
                    .SetUser(database.User)
                    .SetStatus(database.Status);

                // A database without backup settings gets a new, empty BackupSettings, so
                // databases built here never hold null settings.
                dataBase.SetBackupSettings(database.BackupSettings != null ? database.BackupSettings.GetBackupSettings() : new BackupSettings());

                currentServer.AddDataBases(dataBase);
            }

            return currentServer;
        }

        /// <summary>
        /// Creates the project with its id and directory and sets the instance name, then copies
        /// the shared fields; id and directory are set again by the setters with the same values.
        /// </summary>
        private SetupExeProject ObterSetupExeProject(ServerProjectItemOutput value)
        {

            var clientProject = new SetupExeProject(value.ProjectId, value.DirectoryPath)
               .SetInstanceName(value.InstanceName);

            clientProject.SetClientProjectID(value.ClientProjectId)
               .SetProjectID(value.ProjectId)
               .SetDirectoryPath(value.DirectoryPath)
               .SetDataBase(value.Database)
               .SetCurrentVersion(value.CurrentVersion)
               .SetLastUpdate(value.LastUpdate)
               .SetStatus(value.Status);

            // In each of these builders SaveState runs last, after every field has been set.
            clientProject.SaveState();
            return clientProject;
        }

        /// <summary>
        /// Same steps as ObterSetupExeProject, without an instance name.
        /// </summary>
        private IntegraChildProject ObterIntegraChildProject(ServerProjectItemOutput value)
        {

            var clientProject = new IntegraChildProject(value.ProjectId, value.DirectoryPath);

            clientProject.SetClientProjectID(value.ClientProjectId)
                .SetProjectID(value.ProjectId)
                .SetDirectoryPath(value.DirectoryPath)
                .SetDataBase(value.Database)
                .SetCurrentVersion(value.CurrentVersion)
                .SetLastUpdate(value.LastUpdate)
                .SetStatus(value.Status);

            clientProject.SaveState();
            return clientProject;
        }

        private DesktopApplicationProject ObterDesktopApplicationProject(ServerProjectItemOutput value)
        {

            // Only the project id goes to the constructor; the directory comes from the setter.
            var clientProject = new DesktopApplicationProject(value.ProjectId);

            clientProject.SetClientProjectID(value.ClientProjectId)
               .SetProjectID(value.ProjectId)
               .SetDirectoryPath(value.DirectoryPath)
               .SetDataBase(value.Database)
               .SetCurrentVersion(value.CurrentVersion)
               .SetLastUpdate(value.LastUpdate)
               .SetStatus(value.Status);

            clientProject.SaveState();
            return clientProject;
        }

        private ClientProject ObterClientProject(ServerProjectItemOutput value)
        {

            // Fallback for any unrecognised type: every field is set through setters on a
            // parameterless ClientProject.
            var clientProject = new ClientProject
               ().SetClientProjectID(value.ClientProjectId)
               .SetProjectID(value.ProjectId)
               .SetDirectoryPath(value.DirectoryPath)
               .SetDataBase(value.Database)
               .SetCurrentVersion(value.CurrentVersion)
               .SetLastUpdate(value.LastUpdate)
               .SetStatus(value.Status);

            clientProject.SaveState();
            return clientProject;
        }

        private APIClientProject ObterAPIClientProject(ServerProjectItemOutput value)
        {
            // Declared as ClientProject; the cast on return holds as long as the chained setters
            // return the object created here, which is an APIClientProject.
            ClientProject project = new APIClientProject(
                value.ProjectId,
                value.SiteName,
                value.Port,
                value.DirectoryPath)
                .SetUseSubdomain(value.UseSubdomain)
                .SetSubdomainName(value.SubdomainName)
                .SetSubdomainPort(value.SubdomainPort)
                .SetCurrentHash(value.CurrentHash)
                .SetMoniAddress(value.MoniAddress)
                .SetStatus(value.Status);

            // Project id and directory already came in through the constructor, so only the
            // remaining shared fields are set here.
            project
                .SetClientProjectID(value.ClientProjectId)
                .SetDataBase(value.Database)
                .SetCurrentVersion(value.CurrentVersion)
                .SetLastUpdate(value.LastUpdate);

            project.SaveState();
            return (APIClientProject)project;
        }

        /// <summary>
        /// Both lookups ask the API to resolve a server id, this one from a set of unit numbers and
        /// the next from a single string value.
        /// </summary>
        public string GetServerIdFromUnidades(IEnumerable<int> unidades)
        {
            return ApiController.Instance.ApiClient.RecoverServerId(unidades);
        }

        public string GetServerFromIdUserDomain(string value)
        {
            return ApiController.Instance.ApiClient.RecoverServerId(value);
        }
        #endregion

        #region Métodos de manipular dados

        public string CreateNewServer(Server server, DataBase dataBase)
        {
            // The user name is sent only for internal servers and is empty otherwise, and the DLL
            // version is always the DLL_CURRENT_VERSION constant.
            var input = new NewServerInput()
                .AddUnits(dataBase.Unidades)
                .SetInternal(server.Internal)
                .SetUser(server.Internal ? server.User : string.Empty)
                .SetDllVersion(CyviRelVersion.DLL_CURRENT_VERSION);

            var output = ApiController.Instance.ApiClient.NewServer(input);

            // A blank result means no server id came back; the database is then not registered and
            // the blank value is returned to the caller.
            if (!string.IsNullOrWhiteSpace(output))
                AddDataBase(output, dataBase);

            return output;
        }

        /// <summary>
        /// Registers a database under an existing server id, sending its connection fields and
        /// units.
        /// </summary>
        public void AddDataBase(string serverId, DataBase dataBase)
        {
            var input = new AddDatabaseInput()
                .SetServerId(serverId)
                .SetServer(dataBase.Server)
                .SetName(dataBase.Name)
                .SetUser(dataBase.User)
                .SetPassword(dataBase.Password)
                .AddUnidades(dataBase.Unidades);

            ApiController.Instance.ApiClient.AddDataBase(input);
        }

        /// <summary>
        /// Reports the guardian and updater states of the server identified by server.Id.
        /// </summary>
        public void UpdateServicesStatus(Server server)
        {
            // Each flag is true only when its own service is SERVICE_RUNNING.
            ApiController.Instance.ApiClient.UpdateServicesStatus(
                new UpdateServicesStatusInput()
                .SetServerId(server.Id)
                .SetGuardianStatus(server.GuardianStatus == ServiceStates.SERVICE_RUNNING)
                .SetUpdaterStatus(server.UpdaterStatus == ServiceStates.SERVICE_RUNNING));
        }

        public void RemoveDatabase(string serverId, string dataBaseId)
        {
            // The database to delete is identified by both server id and database id.
            ApiController.Instance.ApiClient.RemoveDatabase(
                new InputDeleteDatabase().SetServerId(serverId).SetId(dataBaseId));
        }

        /// <summary>
        /// Sends the fields every project shares and stamps LastUpdate with the current time rather
        /// than the project's own value; unlike UpdateProject it sends no ClientProjectID or
        /// status.
        /// </summary>
        public bool AddProject(string serverId, ClientProject project)
        {
            var input = new AddProjectInput()
                .SetServerId(serverId)
                .SetDatabase(project.DataBase)
                .SetTipo(project.GetType().Name)
                .SetProjectId(project.ProjectID)
                .SetDirectoryPath(project.DirectoryPath)
                .SetCurrentVersion(project.CurrentVersion)
                .SetLastUpdate(System.DateTime.Now);

            // Exact type comparison, not an is-check: a subclass of APIClientProject or
            // SetupExeProject would be sent without these extra fields.
            if (project.GetType() == typeof(APIClientProject))
            {
                var apiProject = (APIClientProject)project;
                input.SetSiteName(apiProject.SiteName)
                 .SetPort(apiProject.Port)
                 .SetUseSubdomain(apiProject.UseSubdomain)
                 .SetSubdomainName(apiProject.SubdomainName)
                 .SetSubdomainPort(apiProject.SubdomainPort)
                 .SetMoniAddress(apiProject.MoniAddress);
            }

            if (project.GetType() == typeof(SetupExeProject))
            {
                var setupProject = (SetupExeProject)project;
                input.SetInstanceName(setupProject.InstanceName);
            }
            return ApiController.Instance.ApiClient.AddProject(input);
        }

        public bool UpdateProject(string serverId, ClientProject project)
        {
            // Same layout as AddProject, but the existing record is identified by ClientProjectID
            // and the status is sent as well.
            var input = new UpdateProjectInput()
                .SetServerId(serverId)
                .SetDatabase(project.DataBase)
                .SetTipo(project.GetType().Name)
                .SetClientProjectId(project.ClientProjectID)
                .SetProjectId(project.ProjectID)
                .SetDirectoryPath(project.DirectoryPath)
                .SetCurrentVersion(project.CurrentVersion)
                .SetLastUpdate(System.DateTime.Now)
                .SetStatus(project.Status);

            if (project.GetType() == typeof(APIClientProject))
            {
                var apiProject = (APIClientProject)project;
                input.SetSiteName(apiProject.SiteName)
                 .SetPort(apiProject.Port)
                 .SetUseSubdomain(apiProject.UseSubdomain)
                 .SetSubdomainName(apiProject.SubdomainName)
                 .SetSubdomainPort(apiProject.SubdomainPort)
                 .SetMoniAddress(apiProject.MoniAddress);
            }

            if (project.GetType() == typeof(SetupExeProject))
            {
                var setupProject = (SetupExeProject)project;
                input.SetInstanceName(setupProject.InstanceName);
            }

            return ApiController.Instance.ApiClient.UpdateProject(input);
        }

        public bool UpdateVersionProject(string serverId, ClientProject project)
        {
            // Touches only the version and update time of one client project; LastUpdate is the
            // time of this call.
            var input = new UpdateVersionProjectInput()
                .SetServerId(serverId)
                .SetClientProject(project.ClientProjectID)
                .SetCurrentVersion(project.CurrentVersion)
                .SetLastUpdate(System.DateTime.Now);

            return ApiController.Instance.ApiClient.UpdateVersionProject(input);
        }

        public bool UpdateDatabaseProject(string serverId, ClientProject project)
        {
            // Reassigns only the database of one client project.
            var input = new UpdateDatabaseProjectInput()
                .SetServerId(serverId)
                .SetClientProject(project.ClientProjectID)
                .SetDatabase(project.DataBase);

            return ApiController.Instance.ApiClient.UpdateDatabaseProject(input);
        }

        public bool RemoveProject(string serverId, ClientProject project)
        {
            // Removal needs only the server id and the ClientProjectID.
            var input = new RemoveProjectInput()
                .SetServerId(serverId)
                .SetClientProject(project.ClientProjectID);

            return ApiController.Instance.ApiClient.RemoveProject(input);
        }

        public bool UpdateLastCheck(string serverId, System.DateTime updateDateTime)
        {
            // The caller supplies the check time, unlike the project methods that stamp
            // DateTime.Now themselves.
            var input = new UpdateLastCheckInput()
                .SetServerId(serverId)
                .SetLastCheck(updateDateTime);

            return ApiController.Instance.ApiClient.UpdateLastCheck(input);
        }

        public bool UpdateServerNickname(string serverId, string nickname)
        {
            // Each of these three updates sends one server field, keyed by server id, and returns
            // the API's bool.
            var input = new ServerNicknameInput()
                .SetServerId(serverId)
                .SetNickname(nickname);

            return ApiController.Instance.ApiClient.UpdateServerNick(input);
        }

        public bool UpdateDllVersion(string serverId, string dllVersion)
        {
            var input = new UpdateDllVersionInput()
                .SetServerId(serverId)
                .SetDllVersion(dllVersion);

            return ApiController.Instance.ApiClient.UpdateDllVersion(input);
        }

        public bool UpdateFormVersion(string serverId, string formVersion)
        {
            var input = new UpdateFormVersionInput()
                .SetServerId(serverId)
                .SetFormVersion(formVersion);

            return ApiController.Instance.ApiClient.UpdateFormVersion(input);
        }


        public bool SaveNewBackupConfig(string serverId, string dataBaseId, BackupSettings backup)
        {
            // backup.Directory becomes the backup folder and TempDirectory the file folder, sent
            // with the schedules for one database of the server.
            var input = new AddBackupConfigInput()
                .SetServerId(serverId)
                .SetIdDataBase(dataBaseId)
                .SetBackupFolder(backup.Directory)
                .SetFileFolder(backup.TempDirectory)
                .SetBackupSchedule(backup.BackupSchedules);

            return ApiController.Instance.ApiClient.AddBackupConfig(input);
        }

        public async Task<B2UploadOutput> UploadFile(string fileName, string filePath)
        {
            // filePath is sent as the file directory and fileName separately; the result arrives
            // asynchronously from B2Client.
            var input = new B2UploadInput()
                .SetFileDirectory(filePath)
                .SetFileName(fileName);

            return await B2ApiController.Instance.B2Client.UploadFile(input);
        }

        public async Task<B2UploadOutput> UploadLargeFile(string fileName, string filePath)
        {
            // Same input as UploadFile, handed to the client's large-file upload instead.
            var input = new B2UploadInput()
                .SetFileDirectory(filePath)
                .SetFileName(fileName);

            return await B2ApiController.Instance.B2Client.UploadLargeFile(input);
        }

        public bool NewBackup(string dataBaseId, System.DateTime executedAt, string executedBy, string filePath, string serverId)
        {
            // Records a finished backup of one database: when it ran, who ran it and its file
            // path.
            var input = new NewBackupInput()
                .SetDataBaseId(dataBaseId)
                .SetExecutedAt(executedAt)
                .SetExecutedBy(executedBy)
                .SetFilePath(filePath)
                .SetServerId(serverId);

            return ApiController.Instance.ApiClient.NewBackup(input);
        }

        public bool UpdateDatabase(DataBase database, string serverId)
        {
            // Status is always sent as true, whatever the database's own status is.
            var input = new UpdateDatabaseInput()
                .SetDatabaseId(database.Id)
                .SetName(database.Name)
                .SetPassword(database.Password)
                .SetServer(database.Server)
                .SetServerId(serverId)
                .SetStatus(true)
                .SetUnits(database.Unidades)
                .SetUser(database.User);

            return ApiController.Instance.ApiClient.UpdateDatabase(input);
        }

        public bool UpdateServerIp(string serverId, string ipAddress)
        {
            // Sends the given address for the server id and returns the API's success flag.
            var request = new UpdateServerIpInput()
                .SetServerId(serverId)
                .SetServerIp(ipAddress);

            return ApiController.Instance.ApiClient.UpdateServerIp(request);
        }
        #endregion
    }
}
