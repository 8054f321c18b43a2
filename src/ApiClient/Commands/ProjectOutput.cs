/*
 * Deserialization targets for a project record returned by the API. The record carries its id,
 * version and FTP path, plus an array of past publications with the date, version and user of
 * each.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class ProjectOutput
    {
        [JsonProperty("projectId")]
        public String Id { get; set; }

        [JsonProperty("version")]
        public String Version { get; set; }

        [JsonProperty("ftpPath")]
        public String FtpPath { get; set; }

        [JsonProperty("publicationHistory")]
        public ProjectPublicationHistoryOutput[] PublicationHistory { get; set; }
    }

    public class ProjectPublicationHistoryOutput
    {
        /// <summary>
        /// Non-nullable, so a missing "date" key leaves DateTime.MinValue rather than null.
        /// </summary>
        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("version")]
        public String Version { get; set; }

        [JsonProperty("user")]
        public String User { get; set; }
    }
}
