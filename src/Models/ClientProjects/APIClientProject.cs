namespace PelsaRel.Models.ClientProjects
{
    /// <summary>
    /// Representa um projeto do tipo Api
    /// </summary>
    public class APIClientProject : ClientProject
    {
        public string SiteName { get; private set; }
        public int Port { get; private set; }
        public bool UseSubdomain { get; private set; }
        public string SubdomainName { get; private set; }
        public int SubdomainPort { get; private set; }
        public string CurrentHash { get; private set; }
        public string MoniAddress { get; private set; }

        protected APIClientProject() { }
        public APIClientProject(string projectId, string siteName, int port, string path) : base()
        {
            SetProjectID(projectId);
            SetDirectoryPath(path);
            // The site name is trimmed here only; calling SetSiteName directly stores the value as
            // given.
            SetSiteName(siteName.Trim());
            SetPort(port);
        }

        /// <summary>
        /// Define Nome do Site
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetSiteName(string value)
        {
            SiteName = value;
            return this;
        }

        /// <summary>
        /// Define a porta do site
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetPort(int value)
        {
            Port = value;
            return this;
        }

        /// <summary>
        /// Define se a API vai ter subdominio
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetUseSubdomain(bool value)
        {
            UseSubdomain = value;
            return this;
        }

        /// <summary>
        /// Define o subdominio da API
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetSubdomainName(string value)
        {
            // A project without subdomain keeps a null name.
            SubdomainName = value?.ToLower();
            return this;
        }

        /// <summary>
        /// Define a porta do subdominio da API
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetSubdomainPort(int value)
        {
            SubdomainPort = value;
            return this;
        }

        /// <summary>
        /// Define a hash atual da aplicação
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetCurrentHash(string value)
        {
            CurrentHash = value;
            return this;
        }

        /// <summary>
        /// Define o endereço de URL Moni da API
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public APIClientProject SetMoniAddress(string value)
        {
            MoniAddress = value;
            return this;
        }

        /// <summary>
        /// Salva o estado do objeto, para ser registrado quando houver alterações em seus valores
        /// </summary>
        public override void SaveState()
        {
            // Uses the protected parameterless constructor, so the trim in the public constructor
            // does not run on the copied site name.
            var state = new APIClientProject();
            state.SetClientProjectID(ClientProjectID);
            state.SetProjectID(ProjectID);
            state.SetDirectoryPath(DirectoryPath);
            state.SetDataBase(DataBase);
            state.SetCurrentVersion(CurrentVersion);
            state.SetLastUpdate(LastUpdate);
            state.SetSiteName(SiteName);
            state.SetPort(Port);
            state.SetUseSubdomain(UseSubdomain);
            state.SetSubdomainName(SubdomainName);
            state.SetSubdomainPort(SubdomainPort);
            state.SetCurrentHash(CurrentHash);
            state.SetMoniAddress(MoniAddress);
            OriginalState = state;
        }
    }
}
