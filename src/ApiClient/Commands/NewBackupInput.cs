/*
 * Records one executed backup (database, time, executor and file path) for
 * ApiClientHandler.NewBackup to POST. It does not derive from ServerInput but has its own
 * JsonIgnore'd ServerId, which NewBackup sends as the serverId header. The remaining fields form
 * the JSON body, and each setter returns the instance for chaining.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class NewBackupInput
    {
        [JsonIgnore]
        public string ServerId { get; set; }

        [JsonProperty("databaseId")]
        public string DataBaseId { get; private set; }

        /// <summary>
        /// If never set, it serializes as DateTime.MinValue, since DateTime cannot be null.
        /// </summary>
        [JsonProperty("executedAt")]
        public DateTime ExecutedAt { get; private set; }

        [JsonProperty("executedBy")]
        public string ExecutedBy { get; private set; }

        [JsonProperty("filePath")]
        public string FilePath { get; private set; }

        public NewBackupInput SetServerId(string value)
        {
            ServerId = value;
            return this;
        }

        public NewBackupInput SetDataBaseId(string value)
        {
            DataBaseId = value;
            return this;
        }

        public NewBackupInput SetExecutedAt(DateTime value)
        {
            ExecutedAt = value;
            return this;
        }

        public NewBackupInput SetExecutedBy(string value)
        {
            ExecutedBy = value;
            return this;
        }

        public NewBackupInput SetFilePath(string value)
        {
            FilePath = value;
            return this;
        }
    }
}
