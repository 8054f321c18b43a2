/*
 * Request that stamps a server's last check time. The server id is serialized through Id as "id"
 * and the time as "lastCheck".
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateLastCheckInput : ServerInput
    {
        [JsonProperty("id")]
        public String Id => ServerId;

        /// <summary>
        /// Non-nullable, so DateTime.MinValue is sent if SetLastCheck was never called.
        /// </summary>
        [JsonProperty("lastCheck")]
        public DateTime LastCheck { get; set; }

        public UpdateLastCheckInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateLastCheckInput SetLastCheck(DateTime value)
        {
            LastCheck = value;
            return this;
        }
    }
}
