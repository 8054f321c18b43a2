/*
 * Reads only the fileId field from its JSON response.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class B2StartLargFileOutput
    {
        [JsonProperty("fileId")]
        public string FileId { get; set; }
    }
}
