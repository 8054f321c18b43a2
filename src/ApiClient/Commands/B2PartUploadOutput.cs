/*
 * Reads the result of uploading one part, keeping every field as a string. ContentSha1 is the
 * value B2FinishLargeFileInput.AddSha1List collects.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class B2PartUploadOutput
    {
        [JsonProperty("contentLength")]
        public string ContentLenght { get; set; }

        [JsonProperty("contentSha1")]
        public string ContentSha1 { get; set; }

        [JsonProperty("fileId")]
        public string FileId { get; set; }

        [JsonProperty("partNumber")]
        public string PartNumber { get; set; }
    }
}
