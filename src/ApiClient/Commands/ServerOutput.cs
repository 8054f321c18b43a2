/*
 * Deserialization target for a full server record. It nests the server's database and project
 * entries as arrays of their item types, alongside units, service flags, version strings and a
 * nickname.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerOutput
    {
        [JsonProperty("serverId")]
        public String ServerId { get; set; }

        [JsonProperty("dataBases")]
        public ServerDatabaseItemOutput[] Databases { get; set; }

        [JsonProperty("projects")]
        public ServerProjectItemOutput[] Projects { get; set; }

        [JsonProperty("units")]
        public int[] Units { get; set; }

        /// <summary>
        /// Nullable, so an absent or null "lastCheck" stays null instead of becoming
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastCheck")]
        public DateTime? LastCheck { get; set; }

        /// <summary>
        /// These plain bools read a missing key as false, which cannot be told apart from an
        /// explicit false.
        /// </summary>
        [JsonProperty("updaterStatus")]
        public bool UpdaterStatus { get; set; }

        [JsonProperty("guardianStatus")]
        public bool GuardianStatus{ get; set; }

        [JsonProperty("internal")]
        public bool Internal { get; set; }

        [JsonProperty("user")]
        public String User{ get; set; }

        [JsonProperty("dllVersion")]
        public String DllVersion { get; set; }

        [JsonProperty("formVersion")]
        public String FormVersion { get; set; }

        [JsonProperty("serverNickname")]
        public string ServerNickname { get; set; }
    }
}
