/*
 * Tests for installing API and child projects into IIS and then updating, editing, uninstalling
 * and reinstalling them. Results are checked through the site files, the rendered config, and the
 * sites, app pools, bindings, firewall ports, SSL bindings, services and command history the
 * fixture reports. The constructor runs before each test and publishes the package versions the
 * tests start from. These include a config template whose placeholder values and empty connection
 * must be filled at install. Helpers install through ProjectHandlerFactory and read the stored
 * project back by site or id, so later steps act on the registered record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelsaRel.Handlers;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Xunit;

namespace PelsaRel.Tests
{
    [Collection("stubs")]
    public class IisJobsTests
    {
        /// <summary>
        /// Each appSettings value starts as a placeholder ending in "?", or empty for conexaoMoni;
        /// install must replace them all, as J10 checks.
        /// </summary>
        private const string WebConfig = "<configuration>\n  <appSettings>\n    <add key=\"servidor\" value=\"S?\" />\n    <add key=\"database\" value=\"D?\" />\n    <add key=\"usuarioBanco\" value=\"U?\" />\n    <add key=\"senhaBanco\" value=\"P?\" />\n    <add key=\"conexaoMoni\" value=\"\" />\n  </appSettings>\n</configuration>\n";
        private readonly Stubs stubs;
        private ApplicationController Controller => ApplicationController.Instancia;
        private string Database => Controller.Server.DataBases[0].Id;

        public IisJobsTests(Stubs stubs)
        {
            this.stubs = stubs;
            // xUnit builds a new instance per test, so every test starts from these versions even
            // after J11 publishes newer ones.
            stubs.Publish("WebApiMobile", "2.0.0", ("WebApiMobileVersion.txt", "2.0.0"), ("Web.config", WebConfig), ("bin/Api.dll", "v2"));
            // The Integra package ships only AppSettings.config.example, in which the conexaoMoni
            // line is swapped for a conexaoBanco line; J10 reads the AppSettings.config that
            // install produces.
            stubs.Publish("IntegraServiceWebApi", "3.0.0", ("IntegraServiceWebApiVersion.txt", "3.0.0"), ("AppSettings.config.example", WebConfig.Replace("    <add key=\"conexaoMoni\"", "\n    <add key=\"conexaoBanco\"")), ("DllFuncoes/DLLFuncoesService.dll", "dll"));
            stubs.Publish("OnPremises", "1.0.0", ("OnPremisesVersion.txt", "1.0.0"), ("OnPremisesInsideWorkerService.exe", "exe"));
            stubs.Publish("portalservice", "4.0.0", ("PortalVersion.txt", "4.0.0"), ("index.html", "new"), ("img/logo.png", "new logo"));
        }

        private string Folder(string name) => stubs.Folder("sites", name);

        private static string Read(string folder, string file) => File.ReadAllText(folder + "\\" + file);

        /// <summary>
        /// Returns null when the fixture reports no site by that name, which J12 and J13 use to
        /// show a site is gone.
        /// </summary>
        private JObject Site(string name) => (JObject)stubs.Tools()["Sites"].FirstOrDefault(s => (string)s["Name"] == name);

        private List<int> Install(ClientProject project)
        {
            // Collects every progress value reported during install, in order, for J10 to check.
            var progress = new List<int>();
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, project).Install(finish, (text, value) => progress.Add(value))));
            return progress;
        }

        private APIClientProject Installed(string projectId, string site, int port, string subdomain = null, int subdomainPort = 0)
        {
            var project = new APIClientProject(projectId, site, port, Folder(site)).SetUseSubdomain(subdomain != null).SetSubdomainName(subdomain).SetSubdomainPort(subdomainPort).SetMoniAddress("http://moni");
            project.SetDataBase(Database);
            Install(project);
            return Controller.Server.Projects.OfType<APIClientProject>().Single(p => p.SiteName == site);
        }

        [Fact]
        public void J10_ApiProjectsAreInstalledIntoIis()
        {
            var mobile = new APIClientProject("WebApiMobile", "Mobile10", 8010, Folder("mobile")).SetUseSubdomain(true).SetSubdomainName("loja10").SetSubdomainPort(8410).SetMoniAddress("http://moni");
            mobile.SetDataBase(Database);
            var progress = Install(mobile);
            // Progress must never go down and must end at 100.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(100, progress.Last());

            var config = Read(mobile.DirectoryPath, "Web.config");
            // The database settings come from the first registered database (its server, "loja"
            // and user "sa"), and the password placeholder must be gone.
            Assert.Contains("key=\"servidor\" value=\"" + stubs.SqlServer + "\"", config);
            Assert.Contains("key=\"database\" value=\"loja\"", config);
            Assert.Contains("key=\"usuarioBanco\" value=\"sa\"", config);
            Assert.DoesNotContain("P?", config);
            Assert.Contains("value=\"http://moni\"", config);
            Assert.Equal("v2", Read(mobile.DirectoryPath, "bin\\Api.dll"));

            var site = Site("Mobile10");
            // Expected bindings are plain http on the site port with no host, and https on the
            // subdomain port with host "loja10.sites.example".
            Assert.Equal(new[] { "http/*:8010:", "https/*:8410:loja10.sites.example" }, site["Bindings"].Values<string>());
            Assert.Equal("Mobile10", (string)site["AppPool"]);
            var tools = stubs.Tools();
            Assert.Contains(8010, tools["FirewallPorts"].Values<int>());
            // Port 80 is still free, while 8010 is now taken by the site.
            Assert.True(AppCmd.PortIsAvailable(80));
            Assert.False(AppCmd.PortIsAvailable(8010));
            // The subdomain port is bound to the current certificate hash, the same one J18
            // restores.
            Assert.Equal("A1B2C3D4E5F60718293A4B5C6D7E8F9012345678", (string)tools["SslCerts"]["0.0.0.0:8410"]);
            Assert.Equal("2.0.0", Controller.Server.Projects.Single(p => p.DirectoryPath == mobile.DirectoryPath).CurrentVersion);

            var integra = Installed("IntegraServiceWebApi", "Integra10", 8011);
            // In AppSettings.config the user is stored encrypted with AppSettingsCrypt. No value
            // may be left empty, so conexaoBanco from the template must be filled too.
            Assert.Contains("key=\"usuarioBanco\" value=\"" + PelsaRel.Functions.Encryption.AppSettingsCrypt("sa") + "\"", Read(integra.DirectoryPath, "AppSettings.config"));
            Assert.DoesNotContain("value=\"\"", Read(integra.DirectoryPath, "AppSettings.config"));
            // The DLL shipped under DllFuncoes must be registered.
            Assert.Contains(stubs.Tools()["RegisteredDlls"].Values<string>(), d => d.EndsWith("DllFuncoes/DLLFuncoesService.dll"));

            // With port 0 the site gets only its https subdomain binding. Install also writes
            // appsettings.Production.json and creates a worker service named from the exe and the
            // site, "OnPremisesInsideWorkerService_OnPrem10".
            var onPremises = Installed("OnPremises", "OnPrem10", 0, "onprem10", 8412);
            Assert.Equal(new[] { "https/*:8412:onprem10.sites.example" }, Site("OnPrem10")["Bindings"].Values<string>());
            Assert.Contains("connectionString", Read(onPremises.DirectoryPath, "appsettings.Production.json"));
            Assert.Contains(stubs.Tools()["Services"], s => (string)s["Name"] == "OnPremisesInsideWorkerService_OnPrem10");
            // The app pool created for Mobile10 must allow 32-bit applications.
            Assert.True((bool)stubs.Tools()["AppPools"].Single(p => (string)p["Name"] == "Mobile10")["Enable32Bit"]);
        }

        [Fact]
        public async Task J11_UpdateReplacesFilesKeepsIgnoredOnesAndRestartsTheSite()
        {
            // Three installs at 2.0.0: two are updated in different ways, and one has its IIS site
            // removed before its update.
            var first = Installed("WebApiMobile", "Mobile11", 8020);
            var second = Installed("WebApiMobile", "Mobile11b", 8021);
            var siteGone = Installed("WebApiMobile", "Gone11", 8022);
            var config = Read(first.DirectoryPath, "Web.config");
            stubs.Publish("WebApiMobile", "2.1.0", ("WebApiMobileVersion.txt", "2.1.0"), ("Web.config", "<configuration />"), ("bin/Api.dll", "v21"));

            // With 2.1.0 published with a bare Web.config, bin\Api.dll is replaced while the
            // installed Web.config stays byte for byte as it was.
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, first).Update(finish)));
            Assert.Equal("v21", Read(first.DirectoryPath, "bin\\Api.dll"));
            Assert.Equal(config, Read(first.DirectoryPath, "Web.config"));

            Assert.True(await new ProjectHandlerFactory(Controller.Server, second).UpdateAsync(default));
            Assert.Equal("v21", Read(second.DirectoryPath, "bin\\Api.dll"));

            AppCmd.RemoveSite("Gone11");
            var finished = new List<bool>();
            // With its site gone the update must fail. The callback is recorded and forwarded to
            // Run, and after a one-second pause it must have been called once, with false, leaving
            // the stored version at 2.0.0.
            Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, siteGone).Update((ok, message) => { finished.Add(ok); finish(ok, message); }));
            Thread.Sleep(1000);
            Assert.Equal(new[] { false }, finished);
            Assert.Equal("2.0.0", Reloaded(siteGone).CurrentVersion);

            var history = stubs.Tools()["History"].Values<string>().ToList();
            // The last stop of Mobile11b comes before its last start, so the site is started again
            // after its files change, and Mobile11 is left Started.
            Assert.True(history.FindLastIndex(h => h.EndsWith("STOP SITE Mobile11b")) < history.FindLastIndex(h => h.EndsWith("START SITE Mobile11b")));
            Assert.Equal("Started", (string)Site("Mobile11")["State"]);
            // Both updated sites report 2.1.0; the path filter leaves out Gone11.
            Assert.Equal(new[] { "2.1.0", "2.1.0" }, Controller.Server.Projects.Where(p => p.ProjectID == "WebApiMobile" && p.DirectoryPath.Contains("Mobile11")).Select(p => p.CurrentVersion));

            // A file that cannot be copied stops the update before anything is replaced.
            stubs.Publish("WebApiMobile", "2.2.0", ("WebApiMobileVersion.txt", "2.2.0"), ("Web.config", "<configuration />"), ("bin/Api.dll", "v22"));
            // The FileShare.None handle stays open until Run returns, so the update cannot copy
            // Api.dll. The version file and the stored version both stay at 2.1.0.
            using (new FileStream(first.DirectoryPath + "\\bin\\Api.dll", FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.False(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, first).Update(finish)));
            Assert.Equal("2.1.0", Read(first.DirectoryPath, "WebApiMobileVersion.txt"));
            Assert.Equal("2.1.0", Reloaded(first).CurrentVersion);
            // Publishes 2.0.0 with the template again, the same package the constructor publishes.
            stubs.Publish("WebApiMobile", "2.0.0", ("WebApiMobileVersion.txt", "2.0.0"), ("Web.config", WebConfig), ("bin/Api.dll", "v2"));
        }

        private void Edit(APIClientProject project)
        {
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, project).Edit(finish)));
        }

        /// <summary>
        /// Looks the project up again by ClientProjectID, so each edit starts from the record
        /// stored by the previous one.
        /// </summary>
        private APIClientProject Reloaded(APIClientProject project) => Controller.Server.Projects.OfType<APIClientProject>().Single(p => p.ClientProjectID == project.ClientProjectID);

        [Fact]
        public void J12_EditAppliesNamePortSubdomainAndDatabaseChanges()
        {
            var project = Installed("WebApiMobile", "Mobile12", 8030);

            // Renaming and changing the port must delete the old IIS site, leave the renamed site
            // with only http on 8031 and keep the project enabled.
            project.SetSiteName("Mobile12x").SetPort(8031);
            Edit(project);
            Assert.True(Reloaded(project).Status);
            Assert.Null(Site("Mobile12"));
            Assert.Equal(new[] { "http/*:8031:" }, Site("Mobile12x")["Bindings"].Values<string>());

            // Turning the subdomain on adds https on its port. Changing it to sub12b on 8432 moves
            // that binding, and turning it off leaves only http again.
            project = Reloaded(project).SetUseSubdomain(true).SetSubdomainName("sub12").SetSubdomainPort(8431);
            Edit(project);
            Assert.Contains("https/*:8431:sub12.sites.example", Site("Mobile12x")["Bindings"].Values<string>());

            project = Reloaded(project).SetSubdomainName("sub12b").SetSubdomainPort(8432);
            Edit(project);
            Assert.Contains("https/*:8432:sub12b.sites.example", Site("Mobile12x")["Bindings"].Values<string>());

            project = Reloaded(project).SetUseSubdomain(false);
            Edit(project);
            Assert.Equal(new[] { "http/*:8031:" }, Site("Mobile12x")["Bindings"].Values<string>());

            // Saves a second database and finds it by name. After the edit, Web.config names
            // "outra12" and the record holds its id; the database is removed at the end.
            Controller.SaveServer(new DataBase(stubs.SqlServer, "outra12", "usr", "pwd", new[] { 12 }));
            var other = Controller.Server.DataBases.Single(d => d.ToShow().Name == "outra12");
            project = Reloaded(project);
            project.SetDataBase(other.Id);
            Edit(project);
            Assert.Contains("key=\"database\" value=\"outra12\"", Read(project.DirectoryPath, "Web.config"));
            Assert.Equal(other.Id, Reloaded(project).DataBase);
            Controller.RemoveDatabase(other);
        }

        [Fact]
        public void J13_UninstallRemovesSiteFilesAndRecordButKeepsChildIgnoredFiles()
        {
            var project = Installed("WebApiMobile", "Mobile13", 8040);
            // Uninstall removes the site, its app pool, the folder and the stored record.
            new ProjectHandlerFactory(Controller.Server, project).Uninstall();
            Assert.Null(Site("Mobile13"));
            Assert.DoesNotContain(stubs.Tools()["AppPools"], p => (string)p["Name"] == "Mobile13");
            Assert.False(Directory.Exists(project.DirectoryPath));
            Assert.DoesNotContain(Controller.Server.Projects, p => p.ClientProjectID == project.ClientProjectID);

            var child = new IntegraChildProject("portalservice", Folder("portal13"));
            child.SetDataBase(Database);
            Install(child);
            // custom.png is not in the portalservice package. After uninstall it must still be
            // there, while the package's index.html is deleted.
            File.WriteAllText(child.DirectoryPath + "\\img\\custom.png", "client");
            child = Controller.Server.Projects.OfType<IntegraChildProject>().Single(p => p.DirectoryPath == child.DirectoryPath);
            new ProjectHandlerFactory(Controller.Server, child).Uninstall();
            Assert.Equal("client", Read(child.DirectoryPath, "img\\custom.png"));
            Assert.False(File.Exists(child.DirectoryPath + "\\index.html"));
            Assert.DoesNotContain(Controller.Server.Projects, p => p.ClientProjectID == child.ClientProjectID);
        }

        [Fact]
        public async Task J14_ReinstallReplacesFilesFromAFreshDownload()
        {
            var child = new IntegraChildProject("portalservice", Folder("portal14"));
            child.SetDataBase(Database);
            Install(child);
            // index.html is damaged and the status set to false before reinstalling.
            File.WriteAllText(child.DirectoryPath + "\\index.html", "broken");
            child = Controller.Server.Projects.OfType<IntegraChildProject>().Single(p => p.DirectoryPath == child.DirectoryPath);
            child.SetStatus(false);

            // Reinstall must fetch the package again, putting back index.html as "new", setting
            // the status true and the version 4.0.0.
            await Controller.ReinstalarSelecionadosAsync(new[] { child });

            Assert.Equal("new", Read(child.DirectoryPath, "index.html"));
            var stored = Controller.Server.Projects.Single(p => p.ClientProjectID == child.ClientProjectID);
            Assert.True(stored.Status);
            Assert.Equal("4.0.0", stored.CurrentVersion);
        }
    }
}
