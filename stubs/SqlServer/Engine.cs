// The SQLite side of the SQL Server stand-in: one file per database, and the T-SQL forms that the
// agent sends translated for SQLite: IF [NOT] EXISTS (...) BEGIN ... END; over sys.databases and
// INFORMATION_SCHEMA.TABLES / TABLE_CONSTRAINTS; CREATE / ALTER ... SET SINGLE_USER / DROP
// DATABASE; IDENTITY and (MAX) columns; scope_identity(); DELETE without FROM; @@VERSION;
// BACKUP DATABASE ... TO DISK (the database file copied). Other SQL goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class Database : IDisposable
    {
        private readonly string file;
        private SqliteConnection connection;
        private SqliteTransaction transaction;

        public Database(string name, string file)
        {
            Name = name;
            this.file = file;
        }

        public string Name { get; }

        /// <summary>
        /// The open connection; outside a transaction each request opens the file anew, so a
        /// database dropped and made again by another session is seen as it is now.
        /// </summary>
        public SqliteConnection Connection(bool fresh)
        {
            if (connection != null && (transaction != null || !fresh || file == null)) return connection;
            connection?.Dispose();
            if (file != null && !File.Exists(file)) throw new SqlError(911, $"Database '{Name}' does not exist. Make sure that the name is entered correctly.");
            connection = new SqliteConnection(file == null ? "Data Source=:memory:" : $"Data Source={file};FailIfMissing=True;Default Timeout=30");
            connection.Open();
            return connection;
        }

        public SqliteTransaction Transaction => transaction;

        public void Begin() => transaction ??= Connection(true).BeginTransaction();

        public void Commit()
        {
            transaction?.Commit();
            transaction = null;
        }

        public void Rollback()
        {
            transaction?.Rollback();
            transaction = null;
        }

        public void Reset()
        {
            try { Rollback(); } catch (Exception) { transaction = null; }
        }

        public void Dispose()
        {
            Reset();
            connection?.Dispose();
        }
    }

    public class Engine
    {
        private readonly string folder;
        private readonly string version;
        private readonly object sync = new object();

        public Engine(string folder, string edition)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            version = $"Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) (stand-in on SQLite) {edition} Edition (64-bit)";
        }

        private string FileOf(string name) => Directory.GetFiles(folder, "*.db")
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));

        private IEnumerable<string> Names() => new[] { "master" }.Concat(Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension));

        public Database Open(string name)
        {
            // Each Open of master gives a fresh in-memory SQLite database, so anything made in
            // master is gone with its connection, unlike SQL Server, where master persists.
            if (name.Equals("master", StringComparison.OrdinalIgnoreCase)) return new Database("master", null);
            var file = FileOf(name) ?? throw new SqlError(4060, $"Cannot open database \"{name}\" requested by the login. The login failed.");
            return new Database(name, file);
        }

        public List<StatementResult> Execute(Database database, string sql, Dictionary<string, object> parameters)
        {
            var results = new List<StatementResult>();
            var first = true;
            foreach (var statement in Split(sql))
            {
                database.Connection(first);
                first = false;
                Run(database, statement, parameters, results);
            }
            return results;
        }

        /// <summary>Splits a batch on ';' outside quotes and outside BEGIN ... END.</summary>
        public static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            var depth = 0;
            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    var end = sql.IndexOf(close, i + 1);
                    if (end < 0) end = sql.Length - 1;
                    current.Append(sql, i, end - i + 1);
                    i = end;
                    continue;
                }
                if (char.IsLetter(c) && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_'))
                {
                    var word = Regex.Match(sql.Substring(i), @"^\w+").Value.ToUpperInvariant();
                    if (word == "BEGIN" && !Regex.IsMatch(sql.Substring(i), @"^BEGIN\s+TRAN", RegexOptions.IgnoreCase)) depth++;
                    if (word == "END") depth--;
                }
                if (c == ';' && depth <= 0)
                {
                    Add(statements, current);
                    continue;
                }
                current.Append(c);
            }
            Add(statements, current);
            return statements;
        }

        private static void Add(List<string> statements, StringBuilder current)
        {
            if (current.ToString().Trim() != "") statements.Add(current.ToString().Trim());
            current.Clear();
        }

        private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private void Run(Database database, string statement, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            // Only an IF whose BEGIN ... END closes the statement is recognized; an IF without
            // BEGIN, or one with an ELSE branch, goes to SQLite as it is and fails there, though
            // T-SQL allows both.
            var conditional = Regex.Match(statement, @"^IF\s+(?<cond>.+?)\s+BEGIN\b(?<body>.*)\bEND$", Options);
            if (conditional.Success)
            {
                var check = Query(database, "SELECT CASE WHEN " + Translate(database, conditional.Groups["cond"].Value) + " THEN 1 ELSE 0 END", parameters);
                if (Convert.ToInt64(check.Set.Rows[0][0]) == 1)
                    foreach (var inner in Split(conditional.Groups["body"].Value))
                        Run(database, inner, parameters, results);
                return;
            }

            var create = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?(?<name>[^\]\s;]+)\]?$", Options);
            var drop = Regex.Match(statement, @"^DROP\s+DATABASE\s+\[?(?<name>[^\]\s;]+)\]?$", Options);
            var backup = Regex.Match(statement, @"^BACKUP\s+DATABASE\s+(?<name>\S+)\s+TO\s+DISK\s*=\s*(?<disk>@\w+|'[^']*')\s+WITH\s+", Options);
            // ALTER DATABASE statements such as SET SINGLE_USER fall through to an empty result
            // and change nothing, where SQL Server changes the database's options.
            if (create.Success) CreateDatabase(create.Groups["name"].Value);
            else if (drop.Success) DropDatabase(drop.Groups["name"].Value);
            else if (backup.Success) Backup(Value(backup.Groups["name"].Value, parameters), Value(backup.Groups["disk"].Value, parameters));
            else if (!Regex.IsMatch(statement, @"^ALTER\s+DATABASE\s", Options))
            {
                results.Add(Query(database, Translate(database, statement), parameters));
                return;
            }
            results.Add(new StatementResult());
        }

        private static string Value(string token, Dictionary<string, object> parameters)
        {
            if (token.StartsWith("@")) return Convert.ToString(parameters.TryGetValue(token, out var value) ? value : throw new SqlError(137, $"Must declare the scalar variable \"{token}\"."));
            return token.Trim('\'', '[', ']');
        }

        private void CreateDatabase(string name)
        {
            lock (sync)
            {
                if (name.Equals("master", StringComparison.OrdinalIgnoreCase) || FileOf(name) != null)
                    throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                using var connection = new SqliteConnection($"Data Source={Path.Combine(folder, name + ".db")}");
                connection.Open();
                using var command = new SqliteCommand("PRAGMA user_version = 1", connection);
                command.ExecuteNonQuery();
            }
        }

        private void DropDatabase(string name)
        {
            lock (sync)
            {
                var file = FileOf(name) ?? throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
                // No in-use check is made, where SQL Server refuses with error 3702 to drop a
                // database that is in use.
                File.Delete(file);
            }
        }

        private void Backup(string name, string disk)
        {
            var file = FileOf(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            var target = Regex.Replace(disk.Replace('\\', '/'), "/+", "/");
            if (!Directory.Exists(Path.GetDirectoryName(target)))
                throw new SqlError(3201, $"Cannot open backup device '{disk}'. Operating system error 3(The system cannot find the path specified.).");
            // The backup is a plain copy of the SQLite file rather than a SQL Server backup, and
            // the WITH options are ignored.
            File.Copy(file, target, true);
        }

        private string Translate(Database database, string sql)
        {
            sql = Regex.Replace(sql, @"@@VERSION", "'" + version + "'", Options);
            sql = Regex.Replace(sql, @"\bsys\.databases\b", "(SELECT column1 AS name FROM (VALUES " + string.Join(", ", Names().Select(n => "('" + n.Replace("'", "''") + "')")) + "))", Options);
            // The schema is always dbo, and only SQLite tables are listed, including internal ones
            // such as sqlite_sequence, with views left out, unlike SQL Server, which also lists
            // views.
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", "(SELECT name AS TABLE_NAME, 'dbo' AS TABLE_SCHEMA, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')", Options);
            if (Regex.IsMatch(sql, @"\bINFORMATION_SCHEMA\.TABLE_CONSTRAINTS\b", Options))
                sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLE_CONSTRAINTS\b", Constraints(database), Options);
            // last_insert_rowid() gives the last rowid inserted on the connection in any scope,
            // and 0 rather than NULL when there was none.
            sql = Regex.Replace(sql, @"\bscope_identity\(\)", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"\b(?:NUMERIC|DECIMAL|INT|BIGINT|INTEGER)\s*(?:\(\s*\d+\s*\))?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+NOT\s+NULL\s+PRIMARY\s+KEY", "INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT", Options);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Options);
            sql = Regex.Replace(sql, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", Options);
            return sql;
        }

        private string Constraints(Database database)
        {
            var rows = new List<string>();
            using (var command = new SqliteCommand("SELECT name, sql FROM sqlite_master WHERE type = 'table'", database.Connection(false), database.Transaction))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    foreach (Match m in Regex.Matches(Convert.ToString(reader[1]), @"\bCONSTRAINT\s+(\w+)", RegexOptions.IgnoreCase))
                        rows.Add($"('{m.Groups[1].Value}', '{reader.GetString(0)}')");
            // Only constraints named with CONSTRAINT appear, with no CONSTRAINT_TYPE, whereas SQL
            // Server lists every constraint with its type.
            return rows.Count == 0
                ? "(SELECT NULL AS CONSTRAINT_NAME, NULL AS TABLE_NAME WHERE 0)"
                : "(SELECT column1 AS CONSTRAINT_NAME, column2 AS TABLE_NAME FROM (VALUES " + string.Join(", ", rows) + "))";
        }

        private static StatementResult Query(Database database, string sql, Dictionary<string, object> parameters)
        {
            using var command = new SqliteCommand(sql, database.Connection(false), database.Transaction);
            foreach (Match m in Regex.Matches(sql, @"@\w+"))
                if (parameters.TryGetValue(m.Value, out var value) && !command.Parameters.Contains(m.Value))
                    command.Parameters.Add(new SqliteParameter(m.Value, value ?? DBNull.Value));
            try
            {
                using var reader = command.ExecuteReader();
                if (reader.FieldCount == 0)
                {
                    reader.Close();
                    if (!Regex.IsMatch(sql, @"^\s*(INSERT|UPDATE|DELETE)\b", Options)) return new StatementResult();
                    using var changes = new SqliteCommand("SELECT changes()", database.Connection(false), database.Transaction);
                    return new StatementResult { Count = Convert.ToInt64(changes.ExecuteScalar()) };
                }
                var set = new ResultSet();
                for (var i = 0; i < reader.FieldCount; i++) set.Columns.Add(reader.GetName(i));
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    set.Rows.Add(row);
                }
                return new StatementResult { Set = set };
            }
            catch (SqliteException e)
            {
                var invalid = Regex.Match(e.Message, @"no such table: (\S+)");
                if (invalid.Success) throw new SqlError(208, $"Invalid object name '{invalid.Groups[1].Value}'.");
                // Other SQLite errors become 102, or 2627 for every constraint failure, where SQL
                // Server gives distinct numbers such as 515 for NULL and 547 for foreign keys.
                throw new SqlError(e.ErrorCode == SQLiteErrorCode.Constraint ? 2627 : 102, e.Message);
            }
        }
    }
}
