/*
 * Tests for the background service controller: starting it installs the agent services, and its
 * timer handlers run scheduled backups, upload them and report project and database status. One
 * controller is built by the first constructor and kept in a static field for every test. Its
 * timers are pushed out so that only the tests call the handlers. Results are read from the
 * fixture's stored state, the backup folders and today's log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using PelsaRel.Models;
using Xunit;

namespace PelsaRel.Tests
{
    [Collection("stubs")]
    public class ServiceTests
    {
        /// <summary>
        /// Static because xUnit builds a new instance per test: the first constructor creates it
        /// and the rest return early.
        /// </summary>
        private static ServiceProcessController service;
        private readonly Stubs stubs;
        private ApplicationController Controller => ApplicationController.Instancia;

        public ServiceTests(Stubs stubs)
        {
            this.stubs = stubs;
            if (service != null) return;
            // The packages are published before the controller is built, since building it
            // installs the agent services at 1.2.0, which J24 checks.
            stubs.Publish("PelsaRel", "1.16.3", ("PelsaRelVersion.txt", "1.16.3"));
            stubs.Publish("CyviRelGuardian", "1.1", ("CyviRelGuardianVersion.txt", "1.1"));
            stubs.Publish("CyviRelServiceNew", "1.2.0", ("CyviRelServiceVersion.txt", "1.2.0"), ("CyviRelService.exe", "svc"));
            stubs.Publish("CyviRelGuardianNew", "1.2.0", ("CyviRelGuardianVersion.txt", "1.2.0"), ("CyviRelGuardian.exe", "guard"));
            service = new ServiceProcessController("CyviRelService");
            // The timers would go on for the rest of the run: the tests call their handlers.
            foreach (var field in typeof(ServiceProcessController).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(System.Timers.Timer)))
                ((System.Timers.Timer)field.GetValue(service)).Interval = int.MaxValue;
        }

        [Fact]
        public void J24_StartUpInstallsTheAgentServicesAndReportsThem()
        {
            Assert.Equal("1.2.0", ServicesController.GetServiceVersion("CyviRel_Service"));
            Assert.Equal("1.2.0", ServicesController.GetServiceVersion("CyviRel_Guardian"));
            Assert.True(ServicesController.ServiceExists("CyviRel_Service"));
            Assert.True(ServicesController.ServiceExists("CyviRel_Guardian"));
            var state = stubs.ServerState();
            // The reported server state must have both updaterStatus and guardianStatus false.
            Assert.Equal((false, false), ((bool)state["updaterStatus"], (bool)state["guardianStatus"]));
        }

        private string[] Backups(string folder) => Directory.GetFiles(folder, "*.inside");

        private string[] WaitForBackups(string folder)
        {
            // Polls up to 100 × 100 ms, about 10 seconds, for a first .inside file, then waits 500
            // ms more before listing again.
            for (var i = 0; i < 100 && Backups(folder).Length == 0; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            return Backups(folder);
        }

        [Fact]
        public void J24_ScheduledBackupRunsOncePerScheduleInItsWindow()
        {
            var backups = Path.Combine(stubs.DataFolder, "service-bkp");
            var temp = Path.Combine(stubs.DataFolder, "service-tmp");
            Directory.CreateDirectory(backups);
            Directory.CreateDirectory(temp);
            // The schedule days are today and three days later, wrapped to 0–6. On Friday (5), for
            // example, the string is "5,1". The hour is the current one, so the tick falls inside
            // the window.
            var today = (int)DateTime.Today.DayOfWeek;
            var loja = Controller.Server.DataBases.First(d => d.ToShow().Name == "loja");
            var settings = new BackupSettings().SetValues(backups, temp, today + "," + (today + 3) % 7, DateTime.Now.Hour.ToString());
            // Saved as the management form does, from another controller: the service must see it.
            Assert.True(new ApplicationController().SaveRotinaBackup(settings, loja.Id));

            // Handlers are called directly with a null sender and null args.
            service.ObserverBackupTimerEvent(null, null);
            var made = WaitForBackups(temp);
            Assert.Single(made);
            // The backup file name must start with the database id and "_".
            Assert.StartsWith(loja.Id + "_", Path.GetFileName(made[0]));

            service.ObserverUploadTimerEvent(null, null);
            // The upload must leave a zip under b2/backup/<database id>/ in the api folder, and
            // the state must list the backup as executed by "Agendamento".
            var stored = Path.Combine(stubs.DataFolder, "api", "b2", "backup", loja.Id, Path.GetFileNameWithoutExtension(made[0]) + ".zip");
            // The tick ends once its uploads have: an upload failing midway is logged by the tick.
            Assert.True(stubs.State()["backups"]?.Any(b => (string)b["databaseId"] == loja.Id && (string)b["executedBy"] == "Agendamento") == true && File.Exists(stored));
            File.Delete(made[0]);
            var failures = Regex.Matches(Stubs.TodaysLog(), "Banco de dados não encontrado").Count;
            // A backup file for "semBanco", a database id that does not exist, must add exactly
            // one "Banco de dados não encontrado" line to the log.
            File.WriteAllText(Path.Combine(temp, "semBanco_01.inside"), "x");
            service.ObserverUploadTimerEvent(null, null);
            Assert.Equal(failures + 1, Regex.Matches(Stubs.TodaysLog(), "Banco de dados não encontrado").Count);

            // A second tick in the same day and hour must make no new backup in either folder.
            service.ObserverBackupTimerEvent(null, null);
            Thread.Sleep(3000);
            Assert.Empty(Backups(temp));
            Assert.Empty(Backups(backups));
        }

        [Fact]
        public void J24_StatusReportSkipsProjectsTheApiNoLongerKnows()
        {
            var db = Controller.Server.DataBases.First(d => d.ToShow().Name == "loja");
            // Adds two child projects whose folders do not exist; the first is then removed
            // through the ServerController only.
            Controller.AddProject(new PelsaRel.Models.ClientProjects.IntegraChildProject("portalservice", "/nao/existe").SetDataBase(db.Id));
            Controller.AddProject(new PelsaRel.Models.ClientProjects.IntegraChildProject("DashBoard", "/nao/existe/2").SetDataBase(db.Id));
            var projects = Controller.Server.Projects.Where(p => p.DirectoryPath.StartsWith("/nao/existe")).ToList();
            Controller.ServerController.RemoveProject(Controller.Server.Id, projects[0]);

            service.ObserverProjectDatabaseEvent(null, null);

            var state = stubs.ServerState();
            // After the report, the database must show Status true, and the project the API still
            // knows must show status false.
            Assert.True((bool)state["dataBases"].Single(d => (string)d["databaseId"] == db.Id)["Status"]);
            Assert.False((bool)state["projects"].Single(p => (string)p["clientProjectId"] == projects[1].ClientProjectID)["status"]);
            // Only the second project is removed here, since the first was already removed through
            // the ServerController.
            Controller.RemoveProject(projects[1]);
        }
    }
}
