/*
 * Keeps a program's files in a companion SQL Server database named after the project's database
 * with "_atualizador" appended, holding tables Programas, Arquivos and ArquivosBinarios.
 * CreateDatabase and then CreateTables prepare it. ProcessaAtualizacao opens a connection into a
 * field, starts a transaction, and inserts or updates the program row using the version file in
 * the temp folder. It then walks the project directory, hashing and zipping each file and
 * inserting or updating its metadata and binary rows, commits, and reads the stored version back.
 * The private helpers all read the shared connection and transaction fields, so they work only
 * between that connect/BeginTransaction and the Commit or Rollback.
 */
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Serilog;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PelsaRel.Functions
{
    public class AtualizacaoBancoDados
    {
        /// <summary>
        /// Opened by DeletePrograma and ProcessaAtualizacao and used by every private query helper;
        /// it is disposed in their finally blocks but not set back to null, so the field can refer
        /// to a disposed connection afterwards.
        /// </summary>
        private SqlConnection conexaoBancoAtualizacao;
        /// <summary>
        /// Null means no transaction is open; the query helpers pass it to each SqlCommand so their
        /// statements join the open transaction.
        /// </summary>
        private SqlTransaction sqlTransaction;

        public AtualizacaoBancoDados()
        {

        }

        private string GetAtualizadorDataBaseName(string dataBaseName)
        {
            // Whitespace is trimmed before the suffix is added, e.g. " Vendas " becomes
            // "Vendas_atualizador".
            return $"{dataBaseName.Trim()}_atualizador";
        }

        private bool InTransaction
        {
            get
            {
                return this.sqlTransaction != null;
            }
        }

        private void DisposeTransaction()
        {
            this.sqlTransaction?.Dispose();
            this.sqlTransaction = null;
        }

        private void BeginTransaction()
        {
            // The ?? keeps an existing transaction, so a second call does not start another one;
            // if the connection field is null the transaction stays null and later commands run
            // without one.
            this.sqlTransaction = this.sqlTransaction ??
               this.conexaoBancoAtualizacao?.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Commits only when a transaction is open, and always clears the field so the next
        /// BeginTransaction starts fresh.
        /// </summary>
        private void Commit()
        {
            if (this.InTransaction)
            {
                this.sqlTransaction?.Commit();
            }
            this.DisposeTransaction();
        }

        private void Rollback()
        {
            // SqlTransaction.Connection is null once the transaction is already committed, rolled
            // back or no longer usable, and calling Rollback then would throw, so that case only
            // clears the field.
            if (this.InTransaction && this.sqlTransaction.Connection != null)
            {
                this.sqlTransaction?.Rollback();
            }
            this.DisposeTransaction();
        }

        private SqlConnection ConnectDataBaseAtualizador(Server server, DesktopApplicationProject project)
        {
            // Picks the server's database entry whose Id matches project.DataBase; server, user
            // and password come from its ToShow() form, but the catalog is redirected to the
            // companion database.
            var currentDataBase = server.DataBases.FirstOrDefault(x => x.Id == project.DataBase);
            // ConnectTimeout is in seconds (300 = five minutes), and SQL authentication with user
            // and password is used instead of Windows authentication.
            var builder = new SqlConnectionStringBuilder
            {
                ConnectTimeout = 300,
                DataSource = currentDataBase.ToShow().Server,
                InitialCatalog = this.GetAtualizadorDataBaseName(currentDataBase.ToShow().Name),
                IntegratedSecurity = false,
                UserID = currentDataBase.ToShow().User,
                Password = currentDataBase.ToShow().Password

            };
            var con = new SqlConnection(builder.ToString());
            // The connection is returned already open; the caller owns it and must dispose it.
            con.Open();
            return con;
        }

        /// <summary>
        /// All four scripts run as one batch, each guarded by an existence check so the call can be
        /// repeated. Programas must come before Arquivos and Arquivos before ArquivosBinarios
        /// because of the foreign keys. The companion database must already exist, so
        /// CreateDatabase runs first.
        /// </summary>
        public void CreateTables(Server server, DesktopApplicationProject project)
        {
            using (var connection = this.ConnectDataBaseAtualizador(server, project))
            {
                using (var command = connection.CreateCommand())
                {
                    // A new command starts with empty CommandText, so += builds the batch by
                    // concatenating the scripts in order.
                    command.CommandText += this.ScriptCreateTableProgramas();
                    command.CommandText += this.ScriptCreateTableArquivos();
                    command.CommandText += this.ScriptAlterTableArquivos();
                    command.CommandText += this.ScriptCreateTableArquivosBinarios();
                    command.ExecuteNonQuery();
                }
            }
        }

        public void CreateDatabase(Server server, DesktopApplicationProject project)
        {
            var database = server.DataBases.FirstOrDefault(x => x.Id == project.DataBase);
            // Connects with the project database's own connection string rather than
            // ConnectDataBaseAtualizador, because the companion catalog does not exist yet.
            using (var connection = new SqlConnection(database.ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = ScriptCreateDatabaseAtualizador(this.GetAtualizadorDataBaseName(database.ToShow().Name));
                    command.ExecuteNonQuery();
                }
                connection.Close();
            }
        }

        public void DeleteDatabaseAtualizador(Server server, DesktopApplicationProject project)
        {
            // Resolves the database from project.OriginalState.DataBase, not project.DataBase as
            // the other methods do, so the companion removed is the one belonging to that state's
            // database.
            var database = server.DataBases.FirstOrDefault(x => x.Id == project.OriginalState.DataBase);
            using (var connection = new SqlConnection(database.ConnectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = ScriptDeleteDatabaseAtualizador(this.GetAtualizadorDataBaseName(database.ToShow().Name));
                    command.ExecuteNonQuery();
                }
                connection.Close();
            }
        }

        /// <summary>
        /// Removes the program and everything under it in one transaction. Binaries go first, then
        /// file rows, then the program row, so no foreign key is violated at any step.
        /// </summary>
        public void DeletePrograma(Server server, DesktopApplicationProject project)
        {
            this.conexaoBancoAtualizacao = this.ConnectDataBaseAtualizador(server, project);
            this.BeginTransaction();

            try
            {

                var sqlParametros = new[]
                    {
                        new SqlParameter("@Nome", project.ProjectID)
                };

                // All three statements share the single @Nome parameter, which is matched against
                // Programas.Nome.
                using (var command = new SqlCommand(string.Empty, this.conexaoBancoAtualizacao, this.sqlTransaction))
                {
                    command.Parameters.AddRange(sqlParametros);
                    command.CommandText += this.ScriptDeleteArquivosProgramaBinarios();
                    command.CommandText += this.ScriptDeleteArquivosPrograma();
                    command.CommandText += this.ScriptDeletePrograma();
                    command.ExecuteNonQuery();
                }
                this.Commit();
            }
            catch (Exception)
            {
                // A failure inside Rollback is swallowed so that throw; rethrows the original
                // exception with its stack trace.
                try { this.Rollback(); } catch { }
                throw;
            }
            finally
            {
                this.conexaoBancoAtualizacao.Dispose();
            }
        }

        /// <summary>
        /// Removes the project's local working directory recursively; any error is ignored, so
        /// cleanup never hides the outcome of the update.
        /// </summary>
        private void DeleteTempFiles(DesktopApplicationProject project)
        {
            try
            {
                // Path.GetTempPath() ends with a separator, so "%TEMP%\App1" with a temp path of
                // "C:\Temp\" becomes "C:\Temp\App1".
                var currentPath = project.DirectoryPath.Replace("%TEMP%\\", Path.GetTempPath());
                if (Directory.Exists(currentPath))
                {
                    Directory.Delete(currentPath, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses its own connection with no transaction. ExecuteScalar returns null when no row
        /// matches, and then "1.0.0" is returned; Versao is NOT NULL, so a found row always has a
        /// value.
        /// </summary>
        public string GetVersaoPrograma(Server server, DesktopApplicationProject project)
        {
            var sqlParametros = new[]
                    {
                        new SqlParameter("@Nome", project.ProjectID)
                };

            using (var con = this.ConnectDataBaseAtualizador(server, project))
            {
                try
                {
                    using (var command = new SqlCommand(ScriptGetVersaoPrograma(), con))
                    {
                        command.Parameters.AddRange(sqlParametros);
                        var idPrograma = command.ExecuteScalar();
                        return idPrograma == null ? "1.0.0" : idPrograma.ToString();
                    }
                }
                finally
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Returns -1 when no program row has this name. The NUMERIC(18) Id arrives as a decimal,
        /// so it goes through ToString and long.Parse, e.g. 42 becomes "42" and then 42.
        /// </summary>
        private long GetIdPrograma(DesktopApplicationProject project)
        {
            var sqlParametros = new[]
                    {
                        new SqlParameter("@Nome", project.ProjectID)
                    };

            using (var command = new SqlCommand(ScriptGetIdPrograma(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                var idPrograma = command.ExecuteScalar();
                return idPrograma == null ? -1 : long.Parse(idPrograma.ToString());
            }
        }

        /// <summary>
        /// The script ends with SELECT CAST(scope_identity() AS int), so the new Id comes back from
        /// ExecuteScalar. The UNIQUE constraint on Nome makes a duplicate insert fail, which is why
        /// ProcessaRegistroPrograma looks the name up first.
        /// </summary>
        private long InsertPrograma(DesktopApplicationProject project, string versao)
        {
            var sqlParametros = new[]
                    {
                        new SqlParameter("@Nome", project.ProjectID),
                        new SqlParameter("@Versao", versao),
                        new SqlParameter("@AtualizadoEm", DateTime.Now)
                };

            using (var command = new SqlCommand(ScriptInsertPrograma(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                var idPrograma = command.ExecuteScalar();
                return idPrograma == null ? -1 : long.Parse(idPrograma.ToString());
            }
        }

        /// <summary>
        /// Changes only Versao and AtualizadoEm for the given Id; AtualizadoEm is local time from
        /// DateTime.Now.
        /// </summary>
        private void UpdatePrograma(long idPrograma, string versao)
        {
            var sqlParametros = new[]
                    {
                        new SqlParameter("@Id", idPrograma),
                        new SqlParameter("@Versao", versao),
                        new SqlParameter("@AtualizadoEm", DateTime.Now)
                };

            using (var command = new SqlCommand(ScriptUpdatePrograma(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                command.CommandText += ScriptUpdatePrograma();
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The version is the first line of "&lt;ProjectID&gt;Version.txt" under
        /// "&lt;temp&gt;\&lt;ProjectID&gt;"; for ProjectID "App1" that is
        /// "&lt;temp&gt;\App1\App1Version.txt". An empty file makes versionFile[0] throw
        /// IndexOutOfRangeException, which the caller turns into a rollback.
        /// </summary>
        private long ProcessaRegistroPrograma(DesktopApplicationProject project)
        {
            var versionFile = File.ReadAllLines(Path.Combine(Path.GetTempPath(), project.ProjectID, $"{project.ProjectID}Version.txt"));
            var versao = versionFile[0].Trim();
            var idPrograma = this.GetIdPrograma(project);
            // The -1 sentinel from GetIdPrograma selects insert; otherwise the existing row is
            // updated and its Id is reused for the file rows.
            if (idPrograma == -1)
            {
                return this.InsertPrograma(project, versao);
            }

            this.UpdatePrograma(idPrograma, versao);
            return idPrograma;
        }

        /// <summary>
        /// A file is identified by name, program and relative directory together, so "a.dll" in the
        /// root and in "bin" are separate rows; -1 means no match.
        /// </summary>
        private long GetIdArquivo(string nomeArquivo, long idPrograma, string diretorio)
        {
            var sqlParametros = new[]
            {
                new SqlParameter("@NomeCompleto", nomeArquivo),
                new SqlParameter("@IdPrograma", idPrograma),
                new SqlParameter("@Diretorio", diretorio)
            };

            using (var command = new SqlCommand(ScriptGetIdArquivo(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                var idArquivo = command.ExecuteScalar();
                return idArquivo == null ? -1 : long.Parse(idArquivo.ToString());
            }
        }

        /// <summary>
        /// Builds file URIs for the file and the base folder and lets MakeRelativeUri compute the
        /// path between them. For example, base "C:\Temp\App1\" and file "C:\Temp\App1\bin\a.dll"
        /// give "bin/a.dll", which becomes "bin\a.dll" after the slash swap.
        /// </summary>
        private string GetRelativePathFile(DesktopApplicationProject project, string fullPath)
        {
            Uri fullPathUri = new Uri(fullPath);
            var baseDirectory = project.DirectoryPath.Replace("%TEMP%\\", Path.GetTempPath());
            // When the base does not end in a backslash, backslashes are appended so Uri treats it
            // as a folder; otherwise MakeRelativeUri would resolve against its parent.
            Uri folder = new Uri((baseDirectory[baseDirectory.Length - 1] == '\\' ? baseDirectory : baseDirectory + "\\\\"));
            var ds = Path.DirectorySeparatorChar;
            // UnescapeDataString turns URI escapes such as %20 back into characters, and every
            // ".." sequence is then removed from the result.
            return Uri.UnescapeDataString(folder.MakeRelativeUri(fullPathUri).ToString().Replace('/', ds)).Replace("..", "");
        }

        /// <summary>
        /// Hashes the whole buffer via ToArray, so the stream position does not matter. The result
        /// is always 32 lowercase hex characters, two per hash byte.
        /// </summary>
        public string GetMd5Hash(MemoryStream input)
        {
            using (var md5 = MD5.Create())
            {
                var hashBytes = md5.ComputeHash(input.ToArray());
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Metadata is inserted first because the binary row needs the new Arquivos Id for its
        /// foreign key.
        /// </summary>
        public void InsertArquivo(InfoArquivo infoArquivo)
        {
            var idArquivo = this.InsertMetadadosArquivo(infoArquivo);
            this.InsertBinarioArquivo(infoArquivo, idArquivo);
        }

        /// <summary>
        /// FileVersionInfo.FileVersion is null for files without a version resource, so Versao
        /// falls back to an empty string.
        /// </summary>
        private long InsertMetadadosArquivo(InfoArquivo infoArquivo)
        {
            var sqlParametros = new[]
            {
                new SqlParameter("@IdPrograma", infoArquivo.IdPrograma),
                new SqlParameter("@NomeCompleto", infoArquivo.NomeCompleto),
                new SqlParameter("@Diretorio", infoArquivo.Diretorio),
                new SqlParameter("@Versao", infoArquivo.Versao ?? string.Empty),
                new SqlParameter("@HashArquivo", infoArquivo.HashArquivo)
            };

            using (var command = new SqlCommand(ScriptInsertMetadadosArquivo(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                var idArquivo = command.ExecuteScalar();
                return idArquivo == null ? -1 : long.Parse(idArquivo.ToString());
            }
        }

        /// <summary>
        /// The VarBinary size is the stream length, and ToArray copies the full buffer regardless
        /// of the stream's position.
        /// </summary>
        private void InsertBinarioArquivo(InfoArquivo infoArquivo, long idArquivo)
        {
            var sqlParametros = new[]
               {
                   new SqlParameter("@IdArquivo", idArquivo),
                   new SqlParameter("@Arquivo", SqlDbType.VarBinary, (int)infoArquivo.Arquivo.Length) { Value = infoArquivo.Arquivo.ToArray() }
                };

            using (var command = new SqlCommand(ScriptInsertBinarioArquivo(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// NomeCompleto and IdPrograma are not updated because, with Diretorio, they are what
        /// GetIdArquivo used to find this row.
        /// </summary>
        public void UpdateArquivo(InfoArquivo infoArquivo)
        {
            this.UpdateMetadaosArquivo(infoArquivo);
            this.UpdateBinarioArquivo(infoArquivo);
        }

        /// <summary>
        /// Rewrites Diretorio, Versao and HashArquivo for the row with infoArquivo.Id.
        /// </summary>
        private void UpdateMetadaosArquivo(InfoArquivo infoArquivo)
        {
            var sqlParametros = new[]
                    {
                        new SqlParameter("@Id", infoArquivo.Id),
                        new SqlParameter("@Diretorio", infoArquivo.Diretorio),
                        new SqlParameter("@Versao", infoArquivo.Versao ?? string.Empty),
                        new SqlParameter("@HashArquivo", infoArquivo.HashArquivo),
                        new SqlParameter("@Arquivo", SqlDbType.VarBinary, (int)infoArquivo.Arquivo.Length) { Value = infoArquivo.Arquivo.ToArray() }
                };

            using (var command = new SqlCommand(ScriptUpdateMetadadosArquivo(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Replaces the compressed content by IdArquivo; UK_IdArquivo keeps at most one binary row
        /// per file, so exactly that row changes.
        /// </summary>
        private void UpdateBinarioArquivo(InfoArquivo infoArquivo)
        {
            var sqlParametros = new[]
                {
                    new SqlParameter("@IdArquivo", infoArquivo.Id),
                    new SqlParameter("@Arquivo", SqlDbType.VarBinary, (int)infoArquivo.Arquivo.Length) { Value = infoArquivo.Arquivo.ToArray() }
                };

            using (var command = new SqlCommand(ScriptUpdateBinarioArquivo(), this.conexaoBancoAtualizacao, this.sqlTransaction))
            {
                command.Parameters.AddRange(sqlParametros);
                command.ExecuteScalar();
            }
        }
        /// <summary>
        /// Lists every file under the working directory, including subfolders. Each file is read
        /// fully into memory and hashed uncompressed, and its zipped copy is what gets stored. The
        /// file is then inserted or updated depending on whether GetIdArquivo finds it.
        /// </summary>
        private void ProcessaRegistroArquivo(DesktopApplicationProject project, long idPrograma)
        {
            var directory = project.DirectoryPath.Replace("%TEMP%\\", Path.GetTempPath());
            var allFiles = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
            foreach (string filePath in allFiles)
            {
                // Rechecks existence because a file listed by GetFiles can disappear before it is
                // read.
                if (File.Exists(filePath))
                {
                    var nomeArquivo = Path.GetFileName(filePath);
                    var diretorio = Path.GetDirectoryName(GetRelativePathFile(project, filePath));
                    var versao = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                    using (var arquivoStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            arquivoStream.CopyTo(memoryStream);
                            // Rewinds after CopyTo left the position at the end, so ZipToStream
                            // receives the content from the start.
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            var md5Hash = this.GetMd5Hash(memoryStream);

                            // The compressed stream lives only until its row is written; it is
                            // disposed before the next file.
                            using (var memoryStreamArquivoCompactado = this.ZipToStream(memoryStream))
                            {
                                var idArquivo = this.GetIdArquivo(nomeArquivo, idPrograma, diretorio);
                                if (idArquivo == -1)
                                {
                                    this.InsertArquivo(new InfoArquivo(-1, idPrograma, nomeArquivo, diretorio, versao, md5Hash, memoryStreamArquivoCompactado));
                                }
                                else
                                {
                                    this.UpdateArquivo(new InfoArquivo(idArquivo, idPrograma, nomeArquivo, diretorio, versao, md5Hash, memoryStreamArquivoCompactado));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Order matters: connect and begin, upsert the program to get its Id, upsert every file
        /// under that Id, then commit. Any exception rolls back the program row and all file rows
        /// together. The finally block disposes the connection and deletes the temp directory on
        /// both success and failure.
        /// </summary>
        public void ProcessaAtualizacao(Server server, DesktopApplicationProject project)
        {
            this.conexaoBancoAtualizacao = this.ConnectDataBaseAtualizador(server, project);
            this.BeginTransaction();
            try
            {
                var idPrograma = this.ProcessaRegistroPrograma(project);
                this.ProcessaRegistroArquivo(project, idPrograma);
                this.Commit();
                // Runs after Commit because GetVersaoPrograma opens a separate connection, and it
                // should read the committed version.
                project.SetCurrentVersion(this.GetVersaoPrograma(server, project));
            }
            catch (Exception)
            {
               
                try { this.Rollback(); } catch { }
                throw;
            }
            finally
            {
                this.conexaoBancoAtualizacao.Dispose();
                this.DeleteTempFiles(project);
            }
        }

        /// <summary>
        /// Reports whether a program row with this ProjectID exists. When the companion database
        /// cannot be opened, detected by the exception text "Cannot open database", it returns
        /// false instead of throwing; any other error is rethrown.
        /// </summary>
        public bool ProgramaIsAvaiable(Server server, DesktopApplicationProject project)
        {
            try
            {
                var sqlParam = new[] { new SqlParameter("@NomePrograma", project.ProjectID) };
                using (var connection = this.ConnectDataBaseAtualizador(server, project))
                {
                    using (var cmdValidaExistencia = new SqlCommand(ScriptValidaExistenciaPrograma(), connection, this.sqlTransaction))
                    {
                        cmdValidaExistencia.Parameters.AddRange(sqlParam);
                        var verificaExistencia = cmdValidaExistencia.ExecuteScalar();

                        // The query selects the constant 1, so a found row converts to true, and
                        // no row gives null and therefore false.
                        return verificaExistencia != null && Convert.ToBoolean(verificaExistencia);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot open database"))
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }

        public MemoryStream ZipToStream(Stream stream)
        {
            return Controllers.FilesController.ZipToStream(stream);
        }
        #region Scripts Banco de Dados

        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal, e.g. a'b becomes a''b.
        /// </summary>
        private string QuoteLiteral(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the name in brackets and doubles any closing bracket, e.g. x]y becomes [x]]y].
        /// </summary>
        private string QuoteIdentifier(string value)
        {
            return "[" + value.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Database names cannot be parameters in CREATE or DROP DATABASE, so the name is embedded
        /// with both quoting helpers. SET SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions
        /// so the DROP is not blocked by open connections.
        /// </summary>
        private string ScriptDeleteDatabaseAtualizador(string databaseName)
        {
            var nomeLiteral = this.QuoteLiteral(databaseName);
            var nomeIdentificador = this.QuoteIdentifier(databaseName);
            var script = $@"IF (EXISTS(SELECT db.name from sys.databases as db where LOWER(db.name) = '{nomeLiteral}')) 
                   BEGIN 
                        ALTER DATABASE {nomeIdentificador} SET SINGLE_USER WITH ROLLBACK IMMEDIATE; 
                        DROP DATABASE {nomeIdentificador}; 
                   END;";
            return script;
        }

        /// <summary>
        /// Creates the database only when sys.databases has no such name, so repeated calls do
        /// nothing.
        /// </summary>
        private string ScriptCreateDatabaseAtualizador(string databaseName)
        {
            var nomeLiteral = this.QuoteLiteral(databaseName);
            var nomeIdentificador = this.QuoteIdentifier(databaseName);
            return $"IF (NOT EXISTS(SELECT db.name from sys.databases as db where LOWER(db.name) = '{nomeLiteral}')) BEGIN CREATE DATABASE {nomeIdentificador}; END;";
        }

        /// <summary>
        /// Nome is unique, so each program has at most one row; names are limited to 128 and
        /// versions to 32 characters.
        /// </summary>
        private string ScriptCreateTableProgramas()
        {
            return @"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Programas') 
            BEGIN
               CREATE TABLE Programas(
                  Id NUMERIC(18) IDENTITY(1, 1) NOT NULL PRIMARY KEY, 
                  Nome VARCHAR(128) NOT NULL, 
                  Versao VARCHAR(32) NOT NULL, 
                  AtualizadoEm DATETIME NOT NULL, 
	              CONSTRAINT UK_NomePrograma UNIQUE (Nome) 
               );
            END;";
        }

        private string ScriptCreateTableArquivos()
        {
            return @"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Arquivos') 
            BEGIN
               CREATE TABLE Arquivos(
                    Id NUMERIC(18) IDENTITY(1, 1) NOT NULL PRIMARY KEY, 
                    IdPrograma NUMERIC(18) NOT NULL, 
                    NomeCompleto VARCHAR (128) NOT NULL, 
	                Diretorio Varchar(512) NOT NULL,
                    Versao VARCHAR(32), 
                    HashArquivo VARCHAR(256),
                    CONSTRAINT FK_Arquivos_Programas FOREIGN KEY (IdPrograma) references Programas(Id)
               );
            END;";
        }

        /// <summary>
        /// Drops the UK_ArquivoPrograma constraint when it is present, leaving uniqueness of file
        /// rows to the lookup in GetIdArquivo.
        /// </summary>
        private string ScriptAlterTableArquivos()
        {
            return @"IF EXISTS (
                  SELECT 1 
                  FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS 
                  WHERE CONSTRAINT_NAME = 'UK_ArquivoPrograma'
              )
              BEGIN
                  ALTER TABLE Arquivos
                  DROP CONSTRAINT UK_ArquivoPrograma;
              END;";
        }

        /// <summary>
        /// UK_IdArquivo allows only one binary row per Arquivos row, and the foreign key ties each
        /// binary row to an existing file row.
        /// </summary>
        private string ScriptCreateTableArquivosBinarios()
        {
            return @"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ArquivosBinarios') 
            BEGIN
               CREATE TABLE ArquivosBinarios(
                  Id NUMERIC(18) IDENTITY(1, 1) NOT NULL PRIMARY KEY, 
                  IdArquivo NUMERIC(18) NOT NULL,
                  Arquivo VARBINARY(MAX), 
                  CONSTRAINT FK_ArquivosVersao_Arquivos FOREIGN KEY (IdArquivo) references Arquivos(Id), 
	              CONSTRAINT UK_IdArquivo UNIQUE (IdArquivo) 

               ); 
            END;";
        }

        /// <summary>
        /// Finds the file Ids through a join on the program name, because ArquivosBinarios holds no
        /// program reference of its own.
        /// </summary>
        private string ScriptDeleteArquivosProgramaBinarios()
        {
            return @"DELETE ArquivosBinarios 
WHERE (IdArquivo IN ( SELECT Arquivos.Id 
                      FROM Arquivos 
					  INNER JOIN Programas ON Programas.Id = Arquivos.IdPrograma 
					  WHERE Nome = @Nome));";
        }

        private string ScriptDeleteArquivosPrograma()
        {
            return @"DELETE FROM Arquivos WHERE (IdPrograma IN (SELECT Id FROM Programas WHERE Nome = @Nome));";
        }

        private string ScriptDeletePrograma()
        {
            return @"DELETE FROM Programas WHERE Nome = @Nome;";
        }

        private string ScriptGetIdPrograma()
        {
            return @"SELECT Id FROM Programas WHERE Nome = @Nome;";
        }

        private string ScriptGetVersaoPrograma()
        {
            return @"SELECT Versao FROM Programas WHERE Nome = @Nome;";
        }

        /// <summary>
        /// scope_identity() returns the Id inserted in this batch's scope, not one produced by a
        /// trigger.
        /// </summary>
        private string ScriptInsertPrograma()
        {
            return $@"INSERT INTO Programas (Nome, Versao, AtualizadoEm) VALUES (@Nome, @Versao, @AtualizadoEm);
            SELECT CAST(scope_identity() AS int)";
        }

        private string ScriptUpdatePrograma()
        {
            return $@"UPDATE Programas SET Versao = @Versao, AtualizadoEm = @AtualizadoEm WHERE Id = @Id;";

        }

        private string ScriptGetIdArquivo()
        {
            return @"SELECT Id FROM Arquivos WHERE NomeCompleto = @NomeCompleto AND IdPrograma = @IdPrograma AND Diretorio = @Diretorio;";
        }

        private string ScriptInsertMetadadosArquivo()
        {
            return $@"INSERT INTO Arquivos (IdPrograma, NomeCompleto, Diretorio, Versao, HashArquivo) VALUES (@IdPrograma, @NomeCompleto, @Diretorio, @Versao, @HashArquivo);
            SELECT CAST(scope_identity() AS int);";
        }

        private string ScriptUpdateMetadadosArquivo()
        {
            return $@"UPDATE Arquivos SET Diretorio = @Diretorio, Versao= @Versao, HashArquivo = @HashArquivo WHERE Id = @Id;";
        }

        private string ScriptInsertBinarioArquivo()
        {
            return $@"INSERT INTO ArquivosBinarios (IdArquivo, Arquivo) VALUES (@IdArquivo, @Arquivo);
            SELECT CAST(scope_identity() AS int);";
        }

        private string ScriptUpdateBinarioArquivo()
        {
            return $@"UPDATE ArquivosBinarios SET Arquivo = @Arquivo WHERE IdArquivo = @IdArquivo;";
        }

        private string ScriptValidaExistenciaPrograma()
        {
            return @"SELECT 1 FROM Programas WHERE Nome = @NomePrograma";
        }
        #endregion

    }
}
