/*
 * Checks the ApplicationController's server, project, database, service-status, API-health,
 * version and backup calls, reading back what the stubbed API stored through stubs.State and
 * stubs.ServerState. As members of the xUnit "stubs" collection, these tests do not run in
 * parallel with the other tests in that collection and share one Stubs instance, so the project
 * tests remove what they add.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelsaRel.Enums;
using PelsaRel.Handlers;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Xunit;

namespace PelsaRel.Tests
{
    [Collection("stubs")]
    public class ApiJobsTests
    {
        private readonly Stubs stubs;
        /// <summary>
        /// The shared instance; tests that must load the server afresh build a new
        /// ApplicationController instead.
        /// </summary>
        private ApplicationController Controller => ApplicationController.Instancia;

        public ApiJobsTests(Stubs stubs)
        {
            this.stubs = stubs;
        }

        [Fact]
        public void J1_RegisteredServerIsStoredAndReloaded()
        {
            var id = Controller.Server.Id;
            Assert.Equal(24, id.Length);
            Assert.Equal(id, Controller.GetApplicationID());
            // The API's stored copy must hold this server and its first database, so the
            // registration reached the stub and not only the local object.
            var stored = stubs.State()["servers"].Single(s => (string)s["serverId"] == id);
            Assert.Contains(stored["dataBases"], d => (string)d["databaseId"] == Controller.Server.DataBases[0].Id);
            Assert.Equal("loja", Controller.Server.DataBases[0].ToShow().Name);
        }

        [Fact]
        public void J2_J5_ProjectsAreReloadedAsTheirOwnTypes()
        {
            var db = Controller.Server.DataBases[0].Id;
            // The untidy values are checked after reload: " Mobile " must come back trimmed as
            // "Mobile" and "Loja" lowercased as "loja".
            Controller.AddProject(new APIClientProject("WebApiMobile", " Mobile ", 8080, "C:\\sites\\mobile").SetUseSubdomain(true).SetSubdomainName("Loja").SetSubdomainPort(8443).SetMoniAddress("moni").SetDataBase(db).SetCurrentVersion("1.0"));
            Controller.AddProject(new APIClientProject("IntegraServiceWebApi", "Integra", 8081, "C:\\sites\\integra").SetDataBase(db));
            Controller.AddProject(new IntegraChildProject("portalservice", "C:\\sites\\portal").SetDataBase(db));
            // "Lója1" must come back as "loja1", lowercased and without the accent.
            Controller.AddProject(new SetupExeProject("MessageHub", "C:\\hub").SetInstanceName("Lója1").SetDataBase(db));
            Controller.AddProject(new DesktopApplicationProject("GRDesktop").SetDataBase(db));

            // A new controller reads the projects back from storage, so each must return as its
            // own subclass for the OfType lookups below to find it.
            var reloaded = new ApplicationController().Server.Projects;
            var mobile = reloaded.OfType<APIClientProject>().Single(p => p.DirectoryPath == "C:\\sites\\mobile");
            Assert.Equal(("Mobile", 8080, true, "loja", 8443, "moni"), (mobile.SiteName, mobile.Port, mobile.UseSubdomain, mobile.SubdomainName, mobile.SubdomainPort, mobile.MoniAddress));
            // The project never given a subdomain name must reload with null, not an empty string.
            Assert.Null(reloaded.OfType<APIClientProject>().Single(p => p.DirectoryPath == "C:\\sites\\integra").SubdomainName);
            Assert.Single(reloaded.OfType<IntegraChildProject>(), p => p.DirectoryPath == "C:\\sites\\portal");
            Assert.Equal("loja1", reloaded.OfType<SetupExeProject>().Single(p => p.DirectoryPath == "C:\\hub").InstanceName);
            Assert.Single(reloaded.OfType<DesktopApplicationProject>());
            // Removes this test's projects, those with C: paths and the desktop one, so they don't
            // remain for later tests.
            foreach (var project in reloaded.Where(p => p.DirectoryPath.StartsWith("C:") || p is DesktopApplicationProject))
                Controller.RemoveProject(project);
        }

        [Fact]
        public void J5_ProjectRecordsChange()
        {
            var db = Controller.Server.DataBases[0].Id;
            Controller.AddProject(new IntegraChildProject("DashBoard", "C:\\sites\\dash").SetDataBase(db).SetCurrentVersion("1.0"));
            var project = Controller.Server.Projects.Single(p => p.ProjectID == "DashBoard");

            project.SetCurrentVersion("2.0");
            // Version and database are stored by separate calls; reading the project again from
            // Controller.Server shows both changes kept.
            Controller.UpdateVersionProject(project);
            project.SetDataBase("outro");
            Controller.UpdateDatabaseProject(project);
            project = Controller.Server.Projects.Single(p => p.ProjectID == "DashBoard");
            Assert.Equal(("2.0", "outro"), (project.CurrentVersion, project.DataBase));

            project.SetDirectoryPath("C:\\novo");
            Controller.UpdateProject(project);
            Assert.Equal("C:\\novo", Controller.Server.Projects.Single(p => p.ProjectID == "DashBoard").DirectoryPath);

            Controller.RemoveProject(project);
            Assert.DoesNotContain(Controller.Server.Projects, p => p.ProjectID == "DashBoard");
        }

        [Fact]
        public void J3_ServerIdIsFoundByUnitsOrUserAndEmptyWhenUnknown()
        {
            var id = Controller.Server.Id;
            var form = new ApplicationController();
            // Unit 2 belongs to the registered server, so the lookup returns its id and also loads
            // that server into form; unknown unit 999 and unknown user give an empty string, not
            // null.
            Assert.Equal(id, form.GetServerIdFromUnidades(new[] { 2 }));
            Assert.Equal(id, form.Server.Id);
            Assert.Equal("", form.GetServerIdFromUnidades(new[] { 999 }));
            Assert.Equal("", form.GetServerFromIdUserDomain("ninguem"));
            // Saving a database with unit 99 from this form leaves the form on a new server id,
            // which the API must store with that database; the shared controller is set to the
            // original id again.
            form.SaveServer(new DataBase(stubs.SqlServer, "loja", "sa", "senha", new[] { 99 }));
            Controller.SetServerId(id);
            Assert.NotEqual(id, form.Server.Id);
            Assert.Contains(stubs.State()["servers"], s => (string)s["serverId"] == form.Server.Id && s["dataBases"].Any(d => (string)d["databaseId"] == form.Server.DataBases.Single().Id));
            // An unknown id gives null rather than throwing.
            Assert.Null(Controller.GetServer("ffffffffffffffffffffffff"));
        }

        [Fact]
        public void J4_DatabasesAreAddedValidatedUpdatedAndRemoved()
        {
            var second = new DataBase(stubs.SqlServer, "filial", "sa", "senha", new[] { 7 });
            Assert.True(Controller.IsValidToSave(second));
            Controller.SaveServer(second);
            // A second database named "FILIAL" in capitals, with null units, must be refused.
            Assert.False(Controller.IsValidToSave(new DataBase(stubs.SqlServer, "FILIAL", "sa", "senha", null)));

            var stored = Controller.Server.DataBases.Single(d => d.ToShow().Name == "filial");
            stored.Unidades.Add(8);
            Controller.UpdateDatabase(stored);
            Assert.Equal(new[] { 7, 8 }, Controller.Server.DataBases.Single(d => d.Id == stored.Id).Unidades);

            Controller.RemoveDatabase(stored);
            // Refreshing from the API before the check shows the removal was stored there, not
            // only in the local list.
            Controller.RefreshServer(Controller.Server.Id);
            Assert.DoesNotContain(Controller.Server.DataBases, d => d.Id == stored.Id);
        }

        [Fact]
        public void J6_ServerFieldsAreStored()
        {
            Controller.UpdateServerNickname("Matriz");
            Controller.UpdateDllVersion("9.9.9");
            Controller.UpdateFormVersion("3.1");
            Assert.True(Controller.UpdateLastCheck());
            Controller.GetLocalIpAddress();
            Controller.ValidaStatusServico();

            var state = stubs.ServerState();
            // Every value is read from the API's stored server record, not from the local object.
            Assert.Equal(("Matriz", "9.9.9", "3.1"), ((string)state["serverNickname"], (string)state["dllVersion"], (string)state["formVersion"]));
            Assert.NotNull((string)state["lastCheck"]);
            Assert.NotNull((string)state["ip"]);
            Assert.False((bool)state["updaterStatus"]);
        }

        [Fact]
        public void J6_EachServiceStatusIsReportedFromItsOwnService()
        {
            // Updater running and guardian stopped expect opposite flags, so the test fails if
            // either flag is taken from the other service.
            var server = new Server().SetId(Controller.Server.Id).SetUpdaterStatus(ServiceStates.SERVICE_RUNNING).SetGuardianStatus(ServiceStates.SERVICE_STOPPED);
            Controller.ServerController.UpdateServicesStatus(server);
            var state = stubs.ServerState();
            Assert.Equal((true, false), ((bool)state["updaterStatus"], (bool)state["guardianStatus"]));
        }

        [Fact]
        public void J7_ApiHealthIsOnlineAndOfflineWhenUnreachable()
        {
            Assert.Equal("Online", ApiController.Instance.GetStatus());
            Assert.True(Controller.TestarConexaoApi());
            // While the API can't be reached, both checks must report offline and false instead of
            // throwing.
            Assert.Equal(("Offline", false), stubs.WithApiStopped(() => (ApiController.Instance.GetStatus(), Controller.TestarConexaoApi())));
        }

        [Fact]
        public void J8_LatestVersionIsComparedAndUnknownProjectRefused()
        {
            stubs.Publish("GeradorRelatorio", "1.10.0", ("GeradorRelatorioVersion.txt", "1.10.0"));
            // 1.9.0 against 1.10.0 needs a numeric comparison of each part: as text "1.9.0" sorts
            // after "1.10.0" and would count as up to date.
            Assert.False(Controller.ProjectIsUpdated("GeradorRelatorio", "1.9.0"));
            Assert.True(Controller.ProjectIsUpdated("GeradorRelatorio", "1.10.0"));
            Assert.EndsWith("/files/GeradorRelatorio-1.10.0.zip", Controller.ProjectHandler.GetFtpPath("GeradorRelatorio"));
            // An unknown project gives a plain Exception with this exact message.
            var error = Assert.Throws<Exception>(() => Controller.ProjectHandler.GetLastVersion("Desconhecido"));
            Assert.Equal("O projeto não foi encontrado.", error.Message);
        }

        [Fact]
        public void ApiErrorRepliesThrowTheServersText()
        {
            // An error reply for an unknown server must surface as an Exception carrying the
            // server's text.
            var error = Assert.Throws<Exception>(() => Controller.ServerController.UpdateServerNickname("ffffffffffffffffffffffff", "x"));
            Assert.Contains("não encontrado", error.Message);
        }

        [Fact]
        public void J9_BackupRoutineIsStoredAndSummarised()
        {
            var db = Controller.Server.DataBases[0];
            // Days "1,3" and hours "2,14" make 2 × 2 = 4 schedules; the summary shows day 1 as
            // SEGUNDA-FEIRA and day 3 as QUARTA-FEIRA, each at 02:00 and 14:00.
            var settings = new BackupSettings().SetValues("C:\\bkp", "C:\\tmp", "1,3", "2,14");
            Assert.True(Controller.SaveRotinaBackup(settings, db.Id));

            var reloaded = Controller.Server.DataBases.Single(d => d.Id == db.Id).BackupSettings;
            Assert.Equal(("C:\\bkp", "C:\\tmp", 4), (reloaded.Directory, reloaded.TempDirectory, reloaded.BackupSchedules.Count));
            Assert.Equal("SEGUNDA-FEIRA: 02:00,14:00; QUARTA-FEIRA: 02:00,14:00", reloaded.SchedulesToString());
        }
    }
}
