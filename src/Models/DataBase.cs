/*
 * Holds one database's connection details in encrypted form, together with its unit numbers,
 * backup settings and status. The credential constructors pass server, name, user and password
 * through Encryption.Crypt. ToShow returns a copy with those four decrypted, and ConnectionString
 * builds a SQL-login connection string from that copy.
 */
using PelsaRel.Functions;
using System;
using System.Collections.Generic;

namespace PelsaRel.Models
{
    public class DataBase
    {
        protected DataBase() { }
        /// <summary>
        /// Sets only the id; the credentials stay null.
        /// </summary>
        public DataBase(string id)
        {
            Id = id;
            Unidades = new List<int>();
        }

        public DataBase(string server, string name, string user, string password, IEnumerable<int> unidades)
        {
            Server = Encryption.Crypt(server);
            Name = Encryption.Crypt(name);
            User = Encryption.Crypt(user);
            Password = Encryption.Crypt(password);
            Unidades = new List<int>();

            // A null unidades argument leaves the list empty.
            if (unidades != null)
            {
                Unidades.AddRange(unidades);
            }
        }
        public DataBase(string id, string server, string name, string user, string password, IEnumerable<int> unidades)
        {
            Id = id;
            Server = Encryption.Crypt(server);
            Name = Encryption.Crypt(name);
            User = Encryption.Crypt(user);
            Password = Encryption.Crypt(password);
            Unidades = new List<int>();

            if (unidades != null)
            {
                Unidades.AddRange(unidades);
            }
        }

        public string Id { get; set; }
        public string Server { get; set; }
        public string Name { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public List<int> Unidades { get; set; }
        public BackupSettings BackupSettings { get; set; }
        public Boolean Status { get; set; }

        public string ConnectionString
        {
            get
            {
                // Uses SQL authentication (Integrated Security=False) with the decrypted user and
                // password.
                return "Data Source=" + ToShow().Server + ";Initial Catalog=" + ToShow().Name + ";Integrated Security=False;User ID =" + ToShow().User + ";Password=" + ToShow().Password;
            }
        }

        /// <summary>
        /// The copy shares the same Unidades list instance and leaves BackupSettings and Status
        /// unset.
        /// </summary>
        public DataBase ToShow()
        {
            DataBase dataBase = new DataBase();
            dataBase.Id = Id;
            dataBase.Unidades = Unidades;
            dataBase.Server = Encryption.Decrypt(Server);
            dataBase.Name = Encryption.Decrypt(Name);
            dataBase.User = Encryption.Decrypt(User);
            dataBase.Password = Encryption.Decrypt(Password);
            return dataBase;
        }

        /// <summary>
        /// Unlike the constructors, the setters store the value as given, so a value that ToShow
        /// will decrypt must already be encrypted.
        /// </summary>
        public DataBase SetServer(string value)
        {
            Server = value;
            return this;
        }

        public DataBase SetName(string value)
        {
            Name = value;
            return this;
        }

        public DataBase SetUser(string value)
        {
            User = value;
            return this;
        }

        public DataBase SetPassword(string value)
        {
            Password = value;
            return this;
        }

        /// <summary>
        /// Appends to the current list rather than replacing it, so repeated calls accumulate
        /// units.
        /// </summary>
        public DataBase SetUnidades(IEnumerable<int> collection)
        {
            Unidades.AddRange(collection);
            return this;
        }

        public DataBase SetBackupSettings(BackupSettings value)
        {
            BackupSettings = value;
            return this;
        }

        public DataBase SetStatus(Boolean value)
        {
            Status = value;
            return this;
        }
    }
}
