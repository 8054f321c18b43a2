/*
 * Builds a request to delete one database. The server id goes into the inherited ServerId and the
 * database id is serialized as "id", and each setter returns the same object so calls can be
 * chained.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRel.ApiClient.Commands
{
    public class InputDeleteDatabase : ServerInput
    {
        [JsonProperty("id")]
        public String Id { get; private set; }

        public InputDeleteDatabase SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public InputDeleteDatabase SetId(String value)
        {
            Id = value;
            return this;
        }
    }
}
