/*
 * Request that records a server's form version. It pairs the inherited ServerId with a
 * "formVersion" string and has chaining setters.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateFormVersionInput : ServerInput
    {
        [JsonProperty("formVersion")]
        public String FormVersion { get; set; }

        public UpdateFormVersionInput SetServerId(String serverId)
        {
            ServerId = serverId;
            return this;
        }

        public UpdateFormVersionInput SetFormVersion(String formVersion)
        {
            FormVersion = formVersion;
            return this;
        }
    }
}
