/*
 * Reads the upload URL, its authorization token and the file id from a JSON response.
 */
using Newtonsoft.Json;
using System.ComponentModel.Design;

namespace PelsaRel.ApiClient.Commands
{
    public class B2GetPartUploadUrlOutput
    {
        [JsonProperty("uploadUrl")]
        public string UploadUrl { get; set; }

        [JsonProperty("authorizationToken")]
        public string Token { get; set; }

        [JsonProperty("fileId")]
        public string FileId { get; set; }
    }
}
