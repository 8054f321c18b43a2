/*
 * Base for request inputs; JsonIgnore keeps ServerId out of JSON bodies, so it travels as a
 * header.
 */
using Newtonsoft.Json;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerInput
    {
        [JsonIgnore]
        public string ServerId { get; protected set; }
    }
}
