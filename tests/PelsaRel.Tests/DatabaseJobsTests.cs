/*
 * Runs database jobs on the stubbed SQL server: installing, updating, moving and removing a
 * desktop program kept in a name_atualizador database, rolling back a failed update, health and
 * connection checks, and writing, moving and zipping a backup. Registered creates and registers a
 * test database only when missing, so repeated calls reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PelsaRel.Controllers;
using PelsaRel.Functions;
using PelsaRel.Handlers;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Xunit;

namespace PelsaRel.Tests
{
    [Collection("stubs")]
    public class DatabaseJobsTests
    {
        private readonly Stubs stubs;
        private ApplicationController Controller => ApplicationController.Instancia;
        private DataBase Loja => Controller.Server.DataBases.First(d => d.ToShow().Name == "loja");

        public DatabaseJobsTests(Stubs stubs)
        {
            this.stubs = stubs;
        }

        private long Rows(string database, string sql) => Convert.ToInt64(stubs.Sql(database, sql));

        private DataBase Registered(string name)
        {
            if (!DataBaseController.ValidaExistenciaDatabase(stubs.SqlServer, name, "sa", "senha"))
                stubs.Sql("master", "CREATE DATABASE " + name);
            if (!Controller.Server.DataBases.Any(d => d.ToShow().Name == name))
                Controller.SaveServer(new DataBase(stubs.SqlServer, name, "sa", "senha", new[] { 15 }));
            return Controller.Server.DataBases.Single(d => d.ToShow().Name == name);
        }

        [Fact]
        public void J15_DesktopApplicationIsKeptInSqlServer()
        {
            stubs.Publish("GRDesktop", "6.0.0", ("GRDesktopVersion.txt", "6.0.0"), ("GRDesktop.exe", "exe 6.0"), ("lib/Report.dll", "dll"));
            // Its folder is made in the temp path, never as a literal "%TEMP%" folder.
            if (Directory.Exists("%TEMP%\\GRDesktop")) Directory.Delete("%TEMP%\\GRDesktop", true);
            var desktop = new DesktopApplicationProject("GRDesktop");
            desktop.SetDataBase(Loja.Id);

            // Install must write one Programas row at 6.0.0 and one Arquivos and one
            // ArquivosBinarios row per published file, the version file included, hence 3.
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, desktop).Install(finish)));
            Assert.Equal("6.0.0", (string)stubs.Sql("loja_atualizador", "SELECT Versao FROM Programas WHERE Nome = 'GRDesktop'"));
            Assert.Equal(3, Rows("loja_atualizador", "SELECT COUNT(1) FROM Arquivos"));
            Assert.Equal(3, Rows("loja_atualizador", "SELECT COUNT(1) FROM ArquivosBinarios"));
            // The stored hash must equal GetMd5Hash of the file's bytes, and the stored binary
            // must gunzip back to the file's text.
            Assert.Equal(new AtualizacaoBancoDados().GetMd5Hash(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("exe 6.0"))), (string)stubs.Sql("loja_atualizador", "SELECT HashArquivo FROM Arquivos WHERE NomeCompleto = 'GRDesktop.exe'"));
            var zipped = (byte[])stubs.Sql("loja_atualizador", "SELECT Arquivo FROM ArquivosBinarios b JOIN Arquivos a ON a.Id = b.IdArquivo WHERE a.NomeCompleto = 'GRDesktop.exe'");
            Assert.Equal("exe 6.0", new StreamReader(new GZipStream(new MemoryStream(zipped), CompressionMode.Decompress)).ReadToEnd());
            var stored = Controller.Server.Projects.OfType<DesktopApplicationProject>().Single(p => p.DataBase == Loja.Id);
            Assert.True(ProjectController.TestarConfiguracaoProjeto(stored, Controller.Server));

            stubs.Publish("GRDesktop", "6.1.0", ("GRDesktopVersion.txt", "6.1.0"), ("GRDesktop.exe", "exe 6.1"), ("lib/Report.dll", "dll"));
            var handler = new ProjectHandlerFactory(Controller.Server, stored);
            // With 6.1.0 published the installed 6.0.0 is outdated until Update runs; Arquivos
            // then still holds 3 rows, so rows are replaced rather than added, and the recorded
            // version becomes 6.1.0.
            Assert.False(handler.IsUpdated());
            Assert.True(Stubs.Run(finish => handler.Update(finish)));
            Assert.True(handler.IsUpdated());
            Assert.Equal(3, Rows("loja_atualizador", "SELECT COUNT(1) FROM Arquivos"));
            Assert.Equal("6.1.0", Controller.Server.Projects.Single(p => p.ClientProjectID == stored.ClientProjectID).CurrentVersion);
            Assert.False(Directory.Exists("%TEMP%\\GRDesktop"));

            var filial = Registered("filial15");
            stored = (DesktopApplicationProject)Controller.Server.Projects.Single(p => p.ClientProjectID == stored.ClientProjectID);
            stored.SetDataBase(filial.Id);
            // Moving the project to filial15 must drop loja_atualizador and rebuild the three file
            // rows in filial15_atualizador.
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, stored).Edit(finish)));
            Assert.False(DataBaseController.ValidaExistenciaDatabase(stubs.SqlServer, "loja_atualizador", "sa", "senha"));
            Assert.Equal(3, Rows("filial15_atualizador", "SELECT COUNT(1) FROM Arquivos"));

            stored = (DesktopApplicationProject)Controller.Server.Projects.Single(p => p.ClientProjectID == stored.ClientProjectID);
            new ProjectHandlerFactory(Controller.Server, stored).Uninstall();
            // Uninstall must empty Programas and Arquivos and take the project off the server.
            Assert.Equal(0, Rows("filial15_atualizador", "SELECT COUNT(1) FROM Programas") + Rows("filial15_atualizador", "SELECT COUNT(1) FROM Arquivos"));
            Assert.DoesNotContain(Controller.Server.Projects, p => p.ClientProjectID == stored.ClientProjectID);
        }

        [Fact]
        public void J15_FailedUpdateIsRolledBack()
        {
            var filial = Registered("rollback15");
            var desktop = new DesktopApplicationProject("ServiceNFSe");
            desktop.SetDataBase(filial.Id);
            var updater = new AtualizacaoBancoDados();
            updater.CreateDatabase(Controller.Server, desktop);
            // The folder holds only the version file; processing must throw, and an empty
            // Programas shows that no row written before the failure was kept.
            stubs.Sql("rollback15_atualizador", "CREATE TABLE Programas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome VARCHAR(128), Versao VARCHAR(32), AtualizadoEm DATETIME)");
            var folder = Path.Combine(Path.GetTempPath(), "ServiceNFSe");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ServiceNFSeVersion.txt"), "2.0.0");

            Assert.ThrowsAny<Exception>(() => updater.ProcessaAtualizacao(Controller.Server, desktop));
            Assert.Equal(0, Rows("rollback15_atualizador", "SELECT COUNT(1) FROM Programas"));
        }

        [Fact]
        public void J19_DesktopWithoutUpdaterDatabaseIsUnhealthy()
        {
            var desktop = new DesktopApplicationProject("ServiceNFSe");
            desktop.SetDataBase(Registered("semupdater19").Id);
            // The database is registered but its _atualizador database is never made, so the
            // configuration test must fail.
            Assert.False(ProjectController.TestarConfiguracaoProjeto(desktop, Controller.Server));
        }

        [Fact]
        public void J20_DatabaseChecksAndUnits()
        {
            Registered("vazia20");
            // vazia20 has an empty Unidades table, and TestaConnection must fail there just as for
            // a missing database, while ValidaExistenciaDatabase only asks whether the database
            // exists.
            stubs.Sql("vazia20", "CREATE TABLE IF NOT EXISTS Unidades (CodUnidade INT)");
            Assert.True(DataBaseController.TestaConnection(stubs.SqlServer, "loja", "sa", "senha"));
            Assert.False(DataBaseController.TestaConnection(stubs.SqlServer, "vazia20", "sa", "senha"));
            Assert.False(DataBaseController.TestaConnection(stubs.SqlServer, "inexistente", "sa", "senha"));
            Assert.True(DataBaseController.ValidaExistenciaDatabase(stubs.SqlServer, "loja", "sa", "senha"));
            Assert.False(DataBaseController.ValidaExistenciaDatabase(stubs.SqlServer, "inexistente", "sa", "senha"));
            Assert.Equal(new[] { 2, 1 }, DataBaseController.ObterListaUnidades(stubs.SqlServer, "loja", "sa", "senha"));
        }

        [Fact]
        public void J21_BackupIsWrittenMovedAndZipped()
        {
            var backups = Path.Combine(stubs.DataFolder, "bkp");
            var temp = Path.Combine(stubs.DataFolder, "bkptemp");
            Directory.CreateDirectory(backups);
            Directory.CreateDirectory(temp);
            var db = Loja.SetBackupSettings(new BackupSettings(backups, temp, new List<BackupSchedule>()));

            var name = Controller.BackupDataBase(db);
            // Expected name: database id, server id, a date of two, two and four digits, hours,
            // minutes, then .inside; {{4}} in the interpolated string yields the regex {4}.
            Assert.Matches($"^{db.Id}_{Controller.Server.Id}_\\d\\d-\\d\\d-\\d{{4}}_\\d\\dhrs\\d\\dmin\\.inside$", name);
            Assert.True(File.Exists(Path.Combine(backups, name)));

            // The file leaves the backup folder for the temporary one, where CompressFile zips it
            // and deletes it, leaving one entry of the same name.
            Controller.MoveBackup(db, name);
            Assert.False(File.Exists(Path.Combine(backups, name)));
            var zip = Controller.CompressFile(Path.Combine(temp, name));
            Assert.False(File.Exists(Path.Combine(temp, name)));
            using var archive = ZipFile.OpenRead(zip);
            Assert.Equal(name, archive.Entries.Single().Name);
        }
    }
}
