/*
 * Gathers the JSON fields for registering a new server, filled through chained setters that each
 * return the same instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class NewServerInput
    {
        /// <summary>
        /// Units starts as an empty list so AddUnits can append at once. Internal starts null, so
        /// it serializes as null until it is set. User starts empty, and DllVersion stays null
        /// until SetDllVersion is called.
        /// </summary>
        public NewServerInput()
        {
            Units = new List<int>();
            Internal = null;
            User = String.Empty;
        }

        [JsonProperty("units")]
        public List<int> Units { get; private set; }

        [JsonProperty("internal")]
        public Boolean? Internal { get; private set; }

        [JsonProperty("user")]
        public String User { get; private set; }

        [JsonProperty("dllVersion")]
        public String DllVersion { get; private set; }

        /// <summary>
        /// Appends rather than replaces, so repeated calls add up and keep duplicates. For example,
        /// adding [1,2] and then [2] gives [1,2,2]. A null collection makes AddRange throw.
        /// </summary>
        public NewServerInput AddUnits(IEnumerable<int> collection)
        {
            Units.AddRange(collection);
            return this;
        }

        public NewServerInput SetInternal(Boolean? value)
        {
            Internal = value;
            return this;
        }

        public NewServerInput SetUser(String value)
        {
            User = value;
            return this;
        }

        public NewServerInput SetDllVersion(String dllVersion)
        {
            DllVersion = dllVersion;
            return this;
        }
    }
}
