/*
 * Reads an upload URL, its authorization token and the bucket id from a JSON response.
 */
using Newtonsoft.Json;
using System.ComponentModel.Design;

namespace PelsaRel.ApiClient.Commands
{
    public class B2GetUploadUrlOutput
    {
        [JsonProperty("uploadUrl")]
        public string UploadUrl { get; set; }

        [JsonProperty("authorizationToken")]
        public string Token { get; set; }

        [JsonProperty("bucketId")]
        public string BucketId { get; set; }
    }
}
