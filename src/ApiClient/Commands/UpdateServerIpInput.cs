/*
 * Request that updates a server's IP address. The address is serialized as "ip", while the id is
 * only reachable through ServerId and Id.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateServerIpInput : ServerInput
    {
        /// <summary>
        /// JsonIgnore keeps this mirror of ServerId out of the JSON body.
        /// </summary>
        [JsonIgnore]
        public String Id => ServerId;

        [JsonProperty("ip")]
        public String Ip { get; private set; }

        public UpdateServerIpInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateServerIpInput SetServerIp(String value)
        {
            Ip = value;
            return this;
        }
    }
}
