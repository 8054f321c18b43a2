/*
 * Wraps SQL Server access for connection checks, listing unit codes and taking database backups.
 * The first three methods build their connection string through ObterStringConexao from separate
 * server, catalog and credential values, while Backup uses the connection string already stored on
 * the DataBase model. The two checks turn every exception into false, whereas ObterListaUnidades
 * and Backup let failures reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using PelsaRel.Models;

namespace PelsaRel
{
    public class DataBaseController
    {
        private static string ObterStringConexao(
            string dataSource,
            string initialCatalog,
            string userId,
            string password)
        {
            // SqlConnectionStringBuilder escapes values containing ';' or '=' so they cannot split
            // the string; ConnectTimeout is in seconds, so two minutes becomes 120.
            return new SqlConnectionStringBuilder
            {
                DataSource = dataSource,
                InitialCatalog = initialCatalog,
                UserID = userId,
                Password = password,
                ConnectTimeout = (int)TimeSpan.FromMinutes(2).TotalSeconds,
                MultipleActiveResultSets = true //Permite + de uma transação com o banco ao mesmo tempo
            }.ToString();
        }

        /// <summary>
        /// Se nAo conectar ele retorna "false"
        /// </summary>
        public static bool TestaConnection(
            string dataSource,
            string initialCatalog,
            string userId,
            string password)
        {
            // Success also requires at least one row in Unidades, so a reachable database whose
            // Unidades table is empty returns false. A database where the table is missing also
            // returns false, because the query throws into the catch.
            string connectionString = ObterStringConexao(dataSource, initialCatalog, userId, password);
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("SELECT COUNT(1) FROM Unidades", connection))
                    {
                        command.CommandTimeout = (int)TimeSpan.FromMinutes(2).TotalSeconds;
                        return Convert.ToInt32(command.ExecuteScalar()) > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool ValidaExistenciaDatabase(
            string dataSource,
            string initialCatalog,
            string userId,
            string password)
        {
            // Connects to master rather than the target catalog, because opening a connection to a
            // catalog that does not exist would fail before the check could run.
            string connectionString = ObterStringConexao(dataSource, "master", userId, password);
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("SELECT 1 FROM sys.databases where name = @name", connection))
                    {
                        // ExecuteScalar returns null when sys.databases has no matching row, and
                        // Convert.ToInt32(null) is 0, so a missing database gives false; a null
                        // name is sent as an empty string and matches nothing.
                        command.Parameters.AddWithValue("@name", initialCatalog ?? string.Empty);
                        return Convert.ToInt32(command.ExecuteScalar()) > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        public static IEnumerable<int> ObterListaUnidades(
            string dataSource,
            string initialCatalog,
            string userId,
            string password)
        {
            // Connection and query errors propagate to the caller. The list is filled completely
            // before the reader and connection are disposed, and an empty Unidades table gives an
            // empty list.
            string connectionString = ObterStringConexao(dataSource, initialCatalog, userId, password);
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("SELECT CodUnidade FROM Unidades", connection))
                {
                    command.CommandTimeout = (int)TimeSpan.FromMinutes(2).TotalSeconds;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        List<int> units = new List<int>();
                        while (reader.Read())
                        {
                            units.Add(Convert.ToInt32(reader[0]));
                        }
                        return units;
                    }
                }
            }
        }

        public static string Backup(DataBase dataBase, string ServerId)
        {
            string serverType = "";
            // The file name joins the database Id, the server id and the local time; at 14:05, for
            // example, it ends in _14hrs05min.inside. Two backups of one database within the same
            // minute get the same name, and WITH INIT overwrites the earlier file.
            string currentDateTime = $"{DateTime.Now.ToString("dd-MM-yyyy")}_{DateTime.Now.ToString("HH")}hrs{DateTime.Now.ToString("mm")}min";
            string backupFile = $"{dataBase.Id}_{ServerId}_{currentDateTime}.inside";

            using (SqlConnection connection = new SqlConnection(dataBase.ConnectionString))
            {
                try
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand("SELECT @@VERSION", connection))
                    {
                        command.CommandTimeout = (int)TimeSpan.FromMinutes(2).TotalSeconds;
                        using (SqlDataReader reader = command.ExecuteReader())
                            while (reader.Read())
                                serverType = reader[0].ToString();
                    }

                    // Express editions reject backup COMPRESSION, so they get the plain statement
                    // and every other edition gets a compressed backup. Both commands allow 150
                    // minutes, which is 9000 seconds.
                    if (serverType.Contains("Express"))
                        using (SqlCommand command = new SqlCommand("", connection))
                        {
                            command.CommandTimeout = (int)TimeSpan.FromMinutes(150).TotalSeconds;
                            command.CommandText = "BACKUP DATABASE @name TO  DISK = @disk WITH INIT, SKIP";
                            command.Parameters.AddWithValue("@name", dataBase.ToShow().Name);
                            // SQL Server resolves this path itself, so the backup directory must
                            // be reachable and writable from the database server.
                            command.Parameters.AddWithValue("@disk", $"{dataBase.BackupSettings.Directory}\\{backupFile}");
                            command.ExecuteReader();
                        }
                    else
                        using (SqlCommand command = new SqlCommand("", connection))
                        {
                            command.CommandTimeout = (int)TimeSpan.FromMinutes(150).TotalSeconds;
                            command.CommandText = "BACKUP DATABASE @name TO  DISK = @disk WITH INIT, SKIP, COMPRESSION";
                            command.Parameters.AddWithValue("@name", dataBase.ToShow().Name);
                            command.Parameters.AddWithValue("@disk", $"{dataBase.BackupSettings.Directory}\\{backupFile}");
                            command.ExecuteReader();
                        }

                    // Only the file name is returned; the full path is BackupSettings.Directory
                    // plus this name.
                    return backupFile;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }
    }
}
