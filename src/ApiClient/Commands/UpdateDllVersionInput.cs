/*
 * Request that records the DLL version for a server. It pairs the inherited ServerId with a
 * "dllVersion" string, and both setters return the instance for chaining.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateDllVersionInput : ServerInput
    {
        [JsonProperty("dllVersion")]
        public String DllVersion { get; set; }

        public UpdateDllVersionInput SetServerId(String serverId)
        {
            ServerId = serverId;
            return this;
        }

        /// <summary>
        /// Callers can pass CyviRelVersion.DLL_CURRENT_VERSION here.
        /// </summary>
        public UpdateDllVersionInput SetDllVersion(String dllVersion)
        {
            DllVersion = dllVersion;
            return this;
        }
    }

}
