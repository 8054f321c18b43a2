/*
 * Receives a server id from an API response under the JSON key "id".
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerIdOutput
    {
        [JsonProperty("id")]
        public String Id { get; set; }
    }
}
