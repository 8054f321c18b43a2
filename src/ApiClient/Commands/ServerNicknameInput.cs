/*
 * Request that sets a server's nickname. The id is stored in the inherited ServerId and exposed
 * read-only through Id so it serializes as "serverId", and the setters chain.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class ServerNicknameInput : ServerInput
    {
        [JsonProperty("serverId")]
        public String Id => ServerId;

        [JsonProperty("nickname")]
        public String Nickname { get; set; }

        public ServerNicknameInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public ServerNicknameInput SetNickname(String value)
        {
            Nickname = value;
            return this;
        }
    }
}
