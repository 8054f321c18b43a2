/*
 * Deserialization target for one database entry of a server. It holds connection fields, the units
 * it serves, nested backup settings and a status flag.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerDatabaseItemOutput
    {
        [JsonProperty("databaseId")]
        public string DatabaseId { get; set; }

        [JsonProperty("server")]
        public string Server { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("units")]
        public int[] Units { get; set; }

        /// <summary>
        /// These two keys are written capitalized, unlike the camelCase keys around them, so
        /// serializing this type emits them in that form.
        /// </summary>
        [JsonProperty("BackupSettings")]
        public ServerBackupSettingsItemOutput BackupSettings { get; set; }

        [JsonProperty("Status")]
        public bool Status { get; set; }
    }
}
