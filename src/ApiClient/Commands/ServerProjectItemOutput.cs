/*
 * Deserialization target for one project installed on a server. It holds the project's ids,
 * install directory, database, version and hash, its site and port settings, an optional
 * subdomain, an instance name and a status flag.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerProjectItemOutput
    {
        [JsonProperty("clientProjectId")]
        public string ClientProjectId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// The key uses an uppercase "ID", unlike the camelCase "clientProjectId" above, so the two
        /// id fields bind to differently cased names.
        /// </summary>
        [JsonProperty("projectID")]
        public string ProjectId { get; set; }

        [JsonProperty("directoryPath")]
        public string DirectoryPath { get; set; }

        [JsonProperty("dataBase")]
        public string Database { get; set; }

        [JsonProperty("currentVersion")]
        public string CurrentVersion { get; set; }

        /// <summary>
        /// Non-nullable, so a missing "lastUpdate" leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; set; }

        [JsonProperty("siteName")]
        public string SiteName { get; set; }

        /// <summary>
        /// A missing port reads as 0. The same holds for SubdomainPort.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; }

        /// <summary>
        /// SubdomainName and SubdomainPort sit beside this flag. Nothing in this type ties them to
        /// it, so they can be filled even when it is false.
        /// </summary>
        [JsonProperty("useSubdomain")]
        public bool UseSubdomain { get; set; }

        [JsonProperty("subdomainName")]
        public string SubdomainName { get; set; }

        [JsonProperty("subdomainPort")]
        public int SubdomainPort { get; set; }

        [JsonProperty("moniAddress")]
        public string MoniAddress { get; set; }

        [JsonProperty("currentHash")]
        public string CurrentHash { get; set; }

        [JsonProperty("instanceName")]
        public string InstanceName { get; set; }

        [JsonProperty("status")]
        public bool Status { get; set; }
    }
}
