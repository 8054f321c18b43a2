/*
 * Reads a server's backup directory, temporary directory and schedules from JSON and converts them
 * to a BackupSettings model.
 */
using PelsaRel.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerBackupSettingsItemOutput
    {
        [JsonProperty("directory")]
        public string Directory { get; set; }

        [JsonProperty("tempDirectory")]
        public string TempDirectory { get; set; }

        [JsonProperty("schedules")]
        public List<BackupSchedule> Schedules { get; set; }

        /// <summary>
        /// Replaces missing values with an empty string or an empty list, so BackupSettings never
        /// receives null from here.
        /// </summary>
        public BackupSettings GetBackupSettings()
        {
            return new BackupSettings(
                Directory ?? "",
                TempDirectory ?? "",
                Schedules ?? new List<BackupSchedule>());
        }
    }
}
