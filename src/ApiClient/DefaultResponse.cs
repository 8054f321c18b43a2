/*
 * Models the JSON envelope API responses are read through: success flag, message, error list and a
 * Data array of T.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient
{
    /// <summary>
    /// Non-generic form used when only Success or Errors matter; its Data is an array of strings.
    /// </summary>
    public class DefaultResponse : DefaultResponse<string> {}

    public class DefaultResponse<T>
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("errors")]
        public string[] Errors { get; set; }

        [JsonProperty("data")]
        public T[] Data { get; set; }
    }
}
