/*
 * Request that reports the state of two services on a server. The server id is serialized through
 * Id as "id", and the two flags go under "updaterStatus" and "guardianStatus".
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateServicesStatusInput : ServerInput
    {
        [JsonProperty("id")]
        public String Id => ServerId;

        /// <summary>
        /// Both flags default to false, so a flag whose setter is skipped is sent as false rather
        /// than left out.
        /// </summary>
        [JsonProperty("updaterStatus")]
        public bool UpdaterStatus { get; private set; }

        [JsonProperty("guardianStatus")]
        public bool GuardianStatus { get; private set; }

        public UpdateServicesStatusInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateServicesStatusInput SetUpdaterStatus(Boolean value)
        {
            UpdaterStatus = value;
            return this;
        }

        public UpdateServicesStatusInput SetGuardianStatus(Boolean value)
        {
            GuardianStatus = value;
            return this;
        }
    }
}
