/*
 * Reads an authorization response: API and download base URLs, the token from authorizationToken,
 * and the nested allowed object as B2AllowedAuthorizationOutput.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class B2AuthorizationOutput
    {
        [JsonProperty("apiUrl")]
        public string ApiUrl { get; set; }

        [JsonProperty("authorizationToken")]
        public string Token { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("allowed")]
        public B2AllowedAuthorizationOutput AllowedProperties { get; set; }
    }
}
