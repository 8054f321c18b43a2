/*
 * Request that records a new current version for one client project on a server. The server id is
 * serialized through Id as "id", and the project id, version and update time sit beside it.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateVersionProjectInput : ServerInput
    {
        /// <summary>
        /// Read-only mirror of ServerId, so "id" is filled only through SetServerId.
        /// </summary>
        [JsonProperty("id")]
        public String Id => ServerId;

        [JsonProperty("clientProjectId")]
        public String ClientProject { get; private set; }

        [JsonProperty("currentVersion")]
        public String CurrentVersion { get; private set; }

        /// <summary>
        /// Non-nullable, so DateTime.MinValue is sent unless SetLastUpdate is called. The caller
        /// chooses the DateTime kind, and Json.NET writes it accordingly.
        /// </summary>
        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; private set; }

        public UpdateVersionProjectInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateVersionProjectInput SetClientProject(String value)
        {
            ClientProject = value;
            return this;
        }

        public UpdateVersionProjectInput SetCurrentVersion(String value)
        {
            CurrentVersion = value;
            return this;
        }

        public UpdateVersionProjectInput SetLastUpdate(DateTime value)
        {
            LastUpdate = value;
            return this;
        }
    }
}
