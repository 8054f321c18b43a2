/*
 * Request to update one database on a server. Chained setters fill it, and the two ids are kept on
 * the object but left out of the JSON body.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PelsaRel.ApiClient.Commands
{
    public class UpdateDatabaseInput
    {
        /// <summary>
        /// JsonIgnore leaves ServerId and DatabaseId out of the serialized body, so any code that
        /// needs them must read them from the object itself.
        /// </summary>
        [JsonIgnore]
        public String ServerId { get; set; }

        [JsonIgnore]
        public String DatabaseId { get; set; }

        /// <summary>
        /// These properties have no JsonProperty attribute, so Json.NET writes them under their C#
        /// names, such as "Server" and "DatabaseNickName", unless its settings rename them.
        /// </summary>
        public String Server { get; set; }
        public String Name{ get; set; }
        public String DatabaseNickName { get; set; }
        public String User{ get; set; }
        public String Password{ get; set; }
        public List<int> Units { get; set; }
        /// <summary>
        /// Status is a non-nullable bool, so false is sent whenever SetStatus was never called.
        /// </summary>
        public Boolean Status { get; set; }

        public UpdateDatabaseInput SetServerId(String value)
        {
            ServerId = value;
            return this;
        }

        public UpdateDatabaseInput SetDatabaseId(String value)
        {
            DatabaseId = value;
            return this;
        }

        public UpdateDatabaseInput SetServer(String value)
        {
            Server = value;
            return this;
        }

        public UpdateDatabaseInput SetName(String value)
        {
            Name = value;
            return this;
        }

        public UpdateDatabaseInput SetDatabaseNickName(String value)
        {
            DatabaseNickName = value;
            return this;
        }

        public UpdateDatabaseInput SetUser(String value)
        {
            User = value;
            return this;
        }

        public UpdateDatabaseInput SetPassword(String value)
        {
            Password = value;
            return this;
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, so later changes to that list show up in
        /// this request. Units stays null until this is called.
        /// </summary>
        public UpdateDatabaseInput SetUnits(List<int> value)
        {
            Units = value;
            return this;
        }

        public UpdateDatabaseInput SetStatus(Boolean value)
        {
            Status = value;
            return this;
        }
    }
}
