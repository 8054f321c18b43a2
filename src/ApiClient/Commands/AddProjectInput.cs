/*
 * Describes a project on a server: type, project id, directory, database, version, last update,
 * site name and port, optional subdomain, and instance name. Each setter assigns one property and
 * returns the same instance, so a caller can build the whole object in one chain. It is then
 * passed to ApiClientHandler.AddProject, which sends ServerId as a header and the other properties
 * as the JSON body.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class AddProjectInput : ServerInput
    {

        [JsonProperty("type")]
        public string Type { get; private set; }

        /// <summary>
        /// Serialized as projectID, with an upper-case ID unlike the camel-case keys around it.
        /// </summary>
        [JsonProperty("projectID")]
        public string ProjectId { get; private set; }

        [JsonProperty("directoryPath")]
        public string DirectoryPath { get; private set; }

        [JsonProperty("dataBase")]
        public string Database { get; private set; }

        [JsonProperty("currentVersion")]
        public string CurrentVersion { get; private set; }

        /// <summary>
        /// A DateTime value, so if SetLastUpdate is never called it serializes as DateTime.MinValue
        /// rather than being left out.
        /// </summary>
        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; private set; }

        [JsonProperty("siteName")]
        public string SiteName { get; private set; }

        /// <summary>
        /// Defaults to 0 when unset, and so does SubdomainPort.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; private set; }

        /// <summary>
        /// Defaults to false. SubdomainName and SubdomainPort are set independently of it, so
        /// nothing here keeps the three in step.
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
        /// Has no JsonProperty attribute, so Json.NET writes it under its C# name MoniAddress.
        /// </summary>
        public string MoniAddress { get; private set; }

        public AddProjectInput SetServerId(string value)
        {
            ServerId = value;
            return this;
        }

        /// <summary>
        /// Fills Type, serialized as type.
        /// </summary>
        public AddProjectInput SetTipo(string value)
        {
            Type = value;
            return this;
        }

        public AddProjectInput SetProjectId(string value)
        {
            ProjectId = value;
            return this;
        }

        public AddProjectInput SetDirectoryPath(string value)
        {
            DirectoryPath = value;
            return this;
        }

        public AddProjectInput SetDatabase(string value)
        {
            Database = value;
            return this;
        }

        public AddProjectInput SetCurrentVersion(string value)
        {
            CurrentVersion = value;
            return this;
        }

        public AddProjectInput SetLastUpdate(DateTime value)
        {
            LastUpdate = value;
            return this;
        }

        public AddProjectInput SetSiteName(string value)
        {
            SiteName = value;
            return this;
        }

        public AddProjectInput SetPort(int value)
        {
            Port = value;
            return this;
        }

        public AddProjectInput SetUseSubdomain(bool value)
        {
            UseSubdomain = value;
            return this;
        }

        public AddProjectInput SetSubdomainName(string value)
        {
            SubdomainName = value;
            return this;
        }

        public AddProjectInput SetSubdomainPort(int value)
        {
            SubdomainPort = value;
            return this;
        }

        public AddProjectInput SetInstanceName(string value)
        {
            InstanceName = value;
            return this;
        }

        public AddProjectInput SetMoniAddress(string value) 
        {
            MoniAddress = value;
            return this;
        }
    }
}
