/*
 * Collects the server name, database name, credentials and unit numbers of a database to register
 * on a server. Each setter assigns a value and returns the same instance for chaining.
 * ApiClientHandler.AddDataBase sends ServerId as a header and the rest as JSON under lower-case
 * names such as units.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class AddDatabaseInput : ServerInput
    {
        /// <summary>
        /// Starts Unidades as an empty list, so AddUnidades can append without a null check and an
        /// input with no units serializes as an empty array.
        /// </summary>
        public AddDatabaseInput()
        {
            Unidades = new List<int>();
        }

        [JsonProperty("server")]
        public string Server { get; private set; }

        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("user")]
        public string User { get; private set; }

        [JsonProperty("password")]
        public string Password { get; private set; }

        [JsonProperty("units")]
        public List<int> Unidades { get; private set; }

        public AddDatabaseInput SetServerId(string value)
        {
            ServerId = value;
            return this;
        }

        public AddDatabaseInput SetServer(string value)
        {
            Server = value;
            return this;
        }
        public AddDatabaseInput SetName(string value)
        {
            Name = value;
            return this;
        }
        public AddDatabaseInput SetUser(string value)
        {
            User = value;
            return this;
        }
        public AddDatabaseInput SetPassword(string value)
        {
            Password = value;
            return this;
        }
        /// <summary>
        /// Appends rather than replaces, so repeated calls accumulate and duplicate numbers are
        /// kept.
        /// </summary>
        public AddDatabaseInput AddUnidades(IEnumerable<int> value)
        {
            Unidades.AddRange(value);
            return this;
        }
    }
}
