/*
 * Carries a backup configuration for one database on one server, built through chained setters
 * that each assign a property and return the same instance. ApiClientHandler.AddBackupConfig sends
 * ServerId and DataBaseId as headers. The directory, tempDirectory and schedules properties make
 * up the JSON body.
 */
using PelsaRel.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class AddBackupConfigInput : ServerInput
    {
        /// <summary>
        /// Has no JsonProperty attribute, so Json.NET writes it under its C# name DataBaseId.
        /// </summary>
        public string DataBaseId { get; set; }

        [JsonProperty("directory")]
        public string Directory { get; private set; }

        [JsonProperty("tempDirectory")]
        public string TempDirectory { get; private set; }

        [JsonProperty("schedules")]
        public List<BackupSchedule> Schedules { get; private set; }

        public AddBackupConfigInput SetServerId(string value)
        {
            ServerId = value;
            return this;
        }

        public AddBackupConfigInput SetIdDataBase(string value)
        {
            DataBaseId = value;
            return this;
        }

        /// <summary>
        /// Fills Directory, serialized as directory.
        /// </summary>
        public AddBackupConfigInput SetBackupFolder(string value)
        {
            Directory = value;
            return this;
        }

        /// <summary>
        /// Fills TempDirectory, serialized as tempDirectory.
        /// </summary>
        public AddBackupConfigInput SetFileFolder(string value)
        {
            TempDirectory = value;
            return this;
        }

        public AddBackupConfigInput SetBackupSchedule(List<BackupSchedule> value)
        {
            Schedules = value;
            return this;
        }
    }
}
