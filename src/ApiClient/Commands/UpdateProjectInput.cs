/*
 * Request carrying a project's full installation record for a server, with the same fields
 * ServerProjectItemOutput reads back. Each property has a private setter and is filled through its
 * chained Set method. The server id sits in the inherited ServerId, and the other fields serialize
 * under the keys named on them.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateProjectInput : ServerInput
    {
        /// <summary>
        /// Private setters mean SetTipo and the other Set methods are the only way to fill these
        /// values from outside.
        /// </summary>
        [JsonProperty("type")]
        public String Type { get; private set; }

        /// <summary>
        /// This key is "clientProjectID" with an uppercase ID, while other request types here use
        /// "clientProjectId".
        /// </summary>
        [JsonProperty("clientProjectID")]
        public String ClientProjectId { get; private set; }

        [JsonProperty("projectID")]
        public String ProjectId { get; private set; }

        [JsonProperty("directoryPath")]
        public String DirectoryPath { get; private set; }

        [JsonProperty("dataBase")]
        public String Database { get; private set; }

        [JsonProperty("currentVersion")]
        public String CurrentVersion { get; private set; }

        /// <summary>
        /// Non-nullable, so DateTime.MinValue goes out when SetLastUpdate is skipped.
        /// </summary>
        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; private set; }

        [JsonProperty("siteName")]
        public String SiteName { get; private set; }

        /// <summary>
        /// Port and SubdomainPort default to 0 and are stored as given, with no range check.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; private set; }

        /// <summary>
        /// UseSubdomain, SubdomainName and SubdomainPort are set independently of each other, so
        /// the name and port are sent even when this flag is false.
        /// </summary>
        [JsonProperty("useSubdomain")]
        public bool UseSubdomain { get; private set; }

        [JsonProperty("subdomainName")]
        public string SubdomainName { get; private set; }

        [JsonProperty("subdomainPort")]
        public int SubdomainPort { get; private set; }

        [JsonProperty("instanceName")]
        public string InstanceName { get; private set; }

        /// <summary>
        /// Status defaults to false when SetStatus is not called.
        /// </summary>
        [JsonProperty("status")]
        public bool Status { get; private set; }

        /// <summary>
        /// MoniAddress has no JsonProperty attribute, so Json.NET writes it under the key
        /// "MoniAddress" unless its settings rename it.
        /// </summary>
        public String MoniAddress { get; private set; }

        public UpdateProjectInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        /// <summary>
        /// Fills the Type property, which is serialized as "type".
        /// </summary>
        public UpdateProjectInput SetTipo(String value)
        {
            Type = value;
            return this;
        }

        public UpdateProjectInput SetClientProjectId(String value)
        {
            ClientProjectId = value;
            return this;
        }

        public UpdateProjectInput SetProjectId(String value)
        {
            ProjectId = value;
            return this;
        }

        public UpdateProjectInput SetDirectoryPath(String value)
        {
            DirectoryPath = value;
            return this;
        }

        public UpdateProjectInput SetDatabase(String value)
        {
            Database = value;
            return this;
        }

        public UpdateProjectInput SetCurrentVersion(String value)
        {
            CurrentVersion = value;
            return this;
        }

        public UpdateProjectInput SetLastUpdate(DateTime value)
        {
            LastUpdate = value;
            return this;
        }

        public UpdateProjectInput SetSiteName(String value)
        {
            SiteName = value;
            return this;
        }

        public UpdateProjectInput SetPort(int value)
        {
            Port = value;
            return this;
        }
        public UpdateProjectInput SetUseSubdomain(bool value)
        {
            UseSubdomain = value;
            return this;
        }

        public UpdateProjectInput SetSubdomainName(String value)
        {
            SubdomainName = value;
            return this;
        }

        public UpdateProjectInput SetSubdomainPort(int value)
        {
            SubdomainPort = value;
            return this;
        }

        public UpdateProjectInput SetInstanceName(String value)
        {
            InstanceName = value;
            return this;
        }

        public UpdateProjectInput SetStatus(bool value)
        {
            Status = value;
            return this;
        }

        public UpdateProjectInput SetMoniAddress(String value)
        {
            MoniAddress = value;
            return this;
        }
    }
}
