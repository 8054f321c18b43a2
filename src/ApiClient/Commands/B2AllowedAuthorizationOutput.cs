/*
 * Maps the bucketId and bucketName fields of the allowed object nested in B2AuthorizationOutput.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class B2AllowedAuthorizationOutput
    {
        [JsonProperty("bucketId")]
        public string BucketId { get; set; }

        [JsonProperty("bucketName")]
        public string BucketName { get; set; }
    }
}
