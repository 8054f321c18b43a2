/*
 * Catalog of the deployable project types, each a static readonly instance. Each entry carries an
 * id, display name, kind, version file name, remote directory and priority. GetTypes and GetType
 * look entries up by id, and GetIgnoredFilesToUpdate gives, per id, the files and folders to leave
 * alone on update. SetDeprecated and SetDirectoryName return the same instance, so they chain onto
 * construction in the field initializers. Every caller shares the same instances, so changing a
 * public setter on one changes it for everyone.
 */
using System.Collections.Generic;
using PelsaRel.Enums;

namespace PelsaRel.Constantes
{
    public class ClientProjectsTypes
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FileVersion { get; set; }
        public ProjectTypes Type { get; set; }
        public string Shortcut { get; set; }
        public List<string> Services { get; set; }
        public string RemoteDirectory { get; set; }
        /// <summary>
        /// Get-only, so it is fixed by the constructor: true unless installable: false is passed.
        /// </summary>
        public bool Installable { get; }
        /// <summary>
        /// Can only become true, through SetDeprecated.
        /// </summary>
        public bool Deprecated { get; private set; }
        /// <summary>
        /// Defaults to the lowercased id, for example "IntegraServiceWebApi" becomes
        /// "integraservicewebapi". SetDirectoryName can replace it.
        /// </summary>
        public string DirectoryName { get; private set; }
        public int Priority { get; set; }
        /// <summary>
        /// Null unless the second constructor is used. In this catalog only MESSAGE_HUB gets a
        /// value.
        /// </summary>
        public List<string>? NamesExe { get; set; }

        public ClientProjectsTypes(string id, string name, ProjectTypes type, string fileVersion, string remoteDirectory, int priority, bool installable = true)
        {
            Id = id;
            Name = name;
            Type = type;
            FileVersion = fileVersion;
            RemoteDirectory = remoteDirectory;
            Shortcut = string.Empty;
            Services = new List<string>();
            Installable = installable;
            Deprecated = false;
            DirectoryName = id.ToLower();
            Priority = priority;
        }

        /// <summary>
        /// Chains to the first constructor, so installable stays true. It then replaces the empty
        /// Shortcut and Services and sets NamesExe, copying both sequences into new lists.
        /// </summary>
        public ClientProjectsTypes(string id, string name, ProjectTypes type, string fileVersion, string remoteDirectory, string shortcut, IEnumerable<string> services, int priority, IEnumerable<string> namesExe)
            : this(id, name, type, fileVersion, remoteDirectory, priority)
        {
            Shortcut = shortcut;
            Services = new List<string>(services);
            NamesExe = new List<string>(namesExe);
        }

        /// <summary>
        /// Builds a new list on each call, holding 13 entries including the deprecated ones. The
        /// list keeps declaration order, not Priority order.
        /// </summary>
        public static List<ClientProjectsTypes> GetTypes()
        {
            return new List<ClientProjectsTypes>
            {
                INTEGRA_SERVICE,
                PORTAL,
                PORTAL_NEW,
                GESTOR_ONLINE,
                GERADOR_RELATORIOS,
                MOBILE_WEB_API,
                MESSAGE_HUB,
                GRDESKTOP,
                ONPREMISES,
                SERVICENFSE,
                AtualizadorDll,
                CyviRelGuardian,
                CyviRelService
            };
        }

        public static ClientProjectsTypes? GetType(string projectID)
        {
            // Compares ids with == (ordinal, case-sensitive) and returns the first match, or null
            // if none matches. "portalservice" finds PORTAL, but "PortalService" returns null.
            return GetTypes().Find(p => p.Id == projectID);
        }

        /// <summary>
        /// Ids with no case here get an empty list, never null. Entries mix plain file names with
        /// backslash-prefixed relative paths.
        /// </summary>
        internal static List<string> GetIgnoredFilesToUpdate(string projectID)
        {
            var toIgnore = new List<string>();
            switch (projectID)
            {
                case "IntegraServiceWebApi":
                case "IntegraServiceAtualizador":
                    toIgnore = new List<string>
                    {
                        "UraIntegracao.config",
                        "MailerNet.config",
                        "AppSettings.config",
                        "AppSettings.config.example"
                    };
                    break;
                case "portalservice":
                case "portal-service-new":
                    toIgnore = new List<string>
                    {
                        @"\img",
                        @"\css\config.css"
                    };
                    break;
                case "WebApiMobile":
                    toIgnore = new List<string>
                    {
                        "Web.config"
                    };
                    break;
                case "MessageHub":
                    toIgnore = new List<string>
                    {
                        "\\Data",
                        "\\Log",
                        "appsettings.json"
                    };
                    break;
                case "GRDesktop":
                    toIgnore = new List<string>
                    {
                        "GRDesktop.cnf",
                        "\\data"
                    };
                    break;
                case "OnPremises":
                    toIgnore = new List<string>
                    {
                        "web.config",
                        "appsettings.Production.json"
                    };
                    break;
            }
            return toIgnore;
        }

        /// <summary>
        /// Marca o serviço enquanto depreciado.
        /// </summary>
        /// <returns></returns>
        public ClientProjectsTypes SetDeprecated()
        {
            Deprecated = true;
            return this;
        }

        /// <summary>
        /// Define o nome do diretorio do tipo do projeto, que será indicado o diretorio para ser feito o backup.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ClientProjectsTypes SetDirectoryName(string name)
        {
            // Lowercases and then trims, so " PortalService " becomes "portalservice".
            DirectoryName = name.ToLower().Trim();
            return this;
        }

        public static readonly ClientProjectsTypes INTEGRA_SERVICE = new("IntegraServiceWebApi", "Integra Service", ProjectTypes.API, "IntegraServiceWebApiVersion.txt", "integra-service-web-api", 0);
        public static readonly ClientProjectsTypes PORTAL = new("portalservice", "Portal do cliente", ProjectTypes.INTEGRA_CHILD, "PortalVersion.txt", "portal-service", 1);
        /// <summary>
        /// The directory name is set to "portalservice", the same as PORTAL's default, so both
        /// point at one backup directory. Both also use "PortalVersion.txt".
        /// </summary>
        public static readonly ClientProjectsTypes PORTAL_NEW = new ClientProjectsTypes("portal-service-new", "Portal do cliente (Novo)", ProjectTypes.INTEGRA_CHILD, "PortalVersion.txt", "portal-service-new", 2).SetDirectoryName("portalservice");
        /// <summary>
        /// Deprecated entries like this one still appear in GetTypes.
        /// </summary>
        public static readonly ClientProjectsTypes GESTOR_ONLINE = new ClientProjectsTypes("DashBoard", "Gestor Online", ProjectTypes.INTEGRA_CHILD, "DashboardVersion.txt", "dashboard", 3).SetDeprecated();
        public static readonly ClientProjectsTypes GERADOR_RELATORIOS = new ClientProjectsTypes("GeradorRelatorio", "Gerador de Relatórios", ProjectTypes.INTEGRA_CHILD, "GeradorRelatorioVersion.txt", "gerador-relatorio", 4).SetDeprecated();
        public static readonly ClientProjectsTypes MOBILE_WEB_API = new("WebApiMobile", "API Integração", ProjectTypes.API, "WebApiMobileVersion.txt", "web-api-mobile", 5);
        /// <summary>
        /// The only entry built with the second constructor, so the only one with a shortcut,
        /// services and executable names. Its priority of 11 is the highest in the catalog.
        /// </summary>
        public static readonly ClientProjectsTypes MESSAGE_HUB = new("MessageHub", "Message Hub", ProjectTypes.SETUPEXE, "MessageHubVersion.txt", "message-hub", "MessageHubManager", new string[] { "MessageHubGuardian", "MessageHubService" }, 11, new string[] { "MessageHubManager" });
        public static readonly ClientProjectsTypes GRDESKTOP = new("GRDesktop", "Gerador de Relatórios (Novo)", ProjectTypes.DESKTOP_APPLICATION, string.Empty, "gr-desktop", 6);
        public static readonly ClientProjectsTypes ONPREMISES = new("OnPremises", "Inside On-Premises", ProjectTypes.API, "OnPremisesVersion.txt", "on-premises", 7);
        public static readonly ClientProjectsTypes SERVICENFSE = new("ServiceNFSe", "Service NFS-e", ProjectTypes.DESKTOP_APPLICATION, string.Empty, "service-nfse", 8);

        /// <summary>
        /// This and the two CyviRel entries below are built with installable: false and share the
        /// remote directory "cyvirel".
        /// </summary>
        public static readonly ClientProjectsTypes AtualizadorDll = new(
            id: "PelsaRel",
            name: "Dll CyviRel",
            type: ProjectTypes.DLL,
            fileVersion: string.Empty,
            remoteDirectory: "cyvirel",
            priority: 8,
            installable: false
            );
        public static readonly ClientProjectsTypes CyviRelGuardian = new(
            id: "CyviRelGuardian",
            name: "CyviRel - Guardian",
            type: ProjectTypes.SERVICE,
            fileVersion: string.Empty,
            remoteDirectory: "cyvirel",
            priority: 9,
            installable: false
            );
        public static readonly ClientProjectsTypes CyviRelService = new(
            id: "CyviRelService",
            name: "CyviRel - Service",
            type: ProjectTypes.SERVICE,
            fileVersion: string.Empty,
            remoteDirectory: "cyvirel",
            priority: 10,
            installable: false
            );
    }
}
