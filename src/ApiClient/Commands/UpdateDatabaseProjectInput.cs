/*
 * Request that links a client project on a server to a database. The server id lives in the
 * inherited ServerId and is serialized through Id as "id".
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateDatabaseProjectInput : ServerInput
    {
        /// <summary>
        /// Read-only mirror of ServerId, so setting the server id through SetServerId is the only
        /// way to fill "id".
        /// </summary>
        [JsonProperty("id")]
        public String Id => ServerId;

        [JsonProperty("clientProjectId")]
        public String ClientProject { get; private set; }

        /// <summary>
        /// Unlike ClientProject, Database has a public setter, so it can be assigned directly as
        /// well as through SetDatabase.
        /// </summary>
        [JsonProperty("database")]
        public String Database { get; set; }

        public UpdateDatabaseProjectInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateDatabaseProjectInput SetClientProject(String value)
        {
            ClientProject = value;
            return this;
        }

        public UpdateDatabaseProjectInput SetDatabase(String value)
        {
            Database = value;
            return this;
        }
    }
}
