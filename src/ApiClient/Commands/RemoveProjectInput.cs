/*
 * Request to remove a client project from a server. The server id is held in the inherited
 * ServerId, the project id is serialized as "clientProjectId", and both setters chain.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class RemoveProjectInput : ServerInput
    {
        [JsonProperty("clientProjectId")]
        public String ClientProject { get; private set; }

        public RemoveProjectInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public RemoveProjectInput SetClientProject(String value)
        {
            ClientProject = value;
            return this;
        }
    }
}
