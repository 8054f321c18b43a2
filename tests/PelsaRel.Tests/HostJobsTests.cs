/*
 * Tests for host-level jobs, all run through the shared ApplicationController instance and the
 * "stubs" collection fixture. They cover installing and updating a setup-exe project with its
 * desktop shortcut, updating every outdated project after renewing certificates, SSL certificate
 * checks, project health checks, Windows services, runtime detection, and downloading and starting
 * the setup form. Each test publishes package versions through the fixture and acts through
 * controllers or ProjectHandlerFactory. It then inspects files, the desktop, the registry, today's
 * log or the tool-call history the fixture keeps. Tests share one server record, so several remove
 * or restore what they change before returning: projects, services, the published certificate and
 * a registry value.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Exceptions;
using PelsaRel.Handlers;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using Xunit;

namespace PelsaRel.Tests
{
    /// <summary>
    /// Tests in the "stubs" collection do not run in parallel with the other classes in it, which
    /// share the same fixture and controller state.
    /// </summary>
    [Collection("stubs")]
    public class HostJobsTests
    {
        private readonly Stubs stubs;
        /// <summary>
        /// Every test works through the static Instancia; Database is the id of the first database
        /// registered on its server.
        /// </summary>
        private ApplicationController Controller => ApplicationController.Instancia;
        private string Database => Controller.Server.DataBases[0].Id;

        public HostJobsTests(Stubs stubs)
        {
            this.stubs = stubs;
        }

        /// <summary>
        /// Host tests keep their folders under the fixture's "hosts" area; for example,
        /// Folder("hub") is used for the setup-exe project.
        /// </summary>
        private string Folder(string name) => stubs.Folder("hosts", name);

        private void Install(ClientProject project)
        {
            // Run is given a lambda that hands its finish callback to Install, and the test fails
            // unless Run reports success.
            Assert.True(Stubs.Run(finish => new ProjectHandlerFactory(Controller.Server, project).Install(finish)));
        }

        private APIClientProject InstalledApi(string projectId, string site, int port, string subdomain, int subdomainPort)
        {
            // Publishes version 1.0.0 with the version file the project reads:
            // WebApiMobileVersion.txt for WebApiMobile and IntegraServiceWebApiVersion.txt for any
            // other id. Both config files are included.
            stubs.Publish(projectId, "1.0.0", (projectId == "WebApiMobile" ? "WebApiMobileVersion.txt" : "IntegraServiceWebApiVersion.txt", "1.0.0"), ("Web.config", "<configuration />"), ("AppSettings.config", "<appSettings />"));
            // A null subdomain turns the subdomain off, as J17 does for Integra17 with port 0.
            var project = new APIClientProject(projectId, site, port, Folder(site)).SetUseSubdomain(subdomain != null).SetSubdomainName(subdomain).SetSubdomainPort(subdomainPort);
            project.SetDataBase(Database);
            Install(project);
            // The installed record is read back from the server by site name, so callers act on
            // the stored project rather than the object built here.
            return Controller.Server.Projects.OfType<APIClientProject>().Single(p => p.SiteName == site);
        }

        /// <summary>
        /// Shortcuts are looked up on the current user's desktop as the name plus ".lnk".
        /// </summary>
        private static string Shortcut(string name) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

        [Fact]
        public async Task J16_MessageHubShortcutAndRefusalWhileManagerRuns()
        {
            stubs.Publish("MessageHub", "5.0.0", ("MessageHubVersion.txt", "5.0.0"), ("MessageHubManager.exe", "exe"), ("appsettings.json", "{}"));
            // The instance name "Lója16" must appear as "loja16" in both the shortcut file name
            // and its arguments, lower-cased and without the accent.
            var hub = new SetupExeProject("MessageHub", Folder("hub")).SetInstanceName("Lója16");
            hub.SetDataBase(Database);
            Install(hub);
            Assert.Contains("Arguments= -i loja16", File.ReadAllText(Shortcut("MessageHubManager_loja16")));
            // Reloads the stored project by folder, so the update and the uninstall work on the
            // registered record.
            hub = Controller.Server.Projects.OfType<SetupExeProject>().Single(p => p.DirectoryPath == hub.DirectoryPath);

            // A copy of /bin/sleep named after the manager executable is made executable and run
            // for 30 seconds. This gives a running process with that name, and while it runs
            // UpdateAsync must throw ValidationException.
            var manager = Path.Combine(stubs.DataFolder, "MessageHubManager");
            File.Copy("/bin/sleep", manager);
            Process.Start("chmod", "+x " + manager).WaitForExit();
            using (var running = Process.Start(manager, "30"))
            {
                await Assert.ThrowsAsync<ValidationException>(() => new ProjectHandlerFactory(Controller.Server, hub).UpdateAsync(default));
                // Killing the process and waiting for it before the using block ends makes sure it
                // is gone before the real update starts.
                running.Kill();
                running.WaitForExit();
            }
            stubs.Publish("MessageHub", "5.1.0", ("MessageHubVersion.txt", "5.1.0"), ("MessageHubManager.exe", "exe51"), ("appsettings.json", "{}"));
            // A client edit to appsettings.json is made after install. The update to 5.1.0 must
            // keep it while replacing the executable, so "exe" becomes "exe51".
            File.WriteAllText(hub.DirectoryPath + "\\appsettings.json", "{\"cliente\": 1}");
            await Controller.AtualizarSelecionadosAsync(new[] { hub });
            Assert.Equal(("exe51", "{\"cliente\": 1}"), (File.ReadAllText(hub.DirectoryPath + "\\MessageHubManager.exe"), File.ReadAllText(hub.DirectoryPath + "\\appsettings.json")));
            Assert.Equal("5.1.0", Controller.Server.Projects.Single(p => p.ClientProjectID == hub.ClientProjectID).CurrentVersion);

            // Uninstall must also delete the desktop shortcut created at install.
            new ProjectHandlerFactory(Controller.Server, hub).Uninstall();
            Assert.False(File.Exists(Shortcut("MessageHubManager_loja16")));
        }

        [Fact]
        public async Task J17_OutdatedProjectsAreUpdatedAfterCertificatesInPriorityOrder()
        {
            // Every project is removed first, so AtualizarTodosAsync sees only the two APIs
            // installed below.
            foreach (var other in Controller.Server.Projects.ToList())
                Controller.RemoveProject(other);
            var mobile = InstalledApi("WebApiMobile", "Mobile17", 8050, "loja17", 8450);
            var integra = InstalledApi("IntegraServiceWebApi", "Integra17", 8051, null, 0);
            // Deletes and then re-adds the SSL binding on the subdomain port 8450 with the hash
            // OLD. The bound certificate is then outdated, and the update must renew it.
            Tool("cmd.exe", "/c NETSH HTTP DELETE SSLCERT IPPORT=0.0.0.0:8450");
            Tool("cmd.exe", "/c NETSH HTTP ADD SSLCERT IPPORT=0.0.0.0:8450 CERTSTORENAME=My CERTHASH=OLD");
            stubs.Publish("WebApiMobile", "1.1.0", ("WebApiMobileVersion.txt", "1.1.0"), ("Web.config", "<configuration />"));
            stubs.Publish("IntegraServiceWebApi", "1.1.0", ("IntegraServiceWebApiVersion.txt", "1.1.0"), ("AppSettings.config", "<appSettings />"));
            // Takes the history length before the update, so that only entries written by the
            // update are searched and earlier installs cannot match.
            var before = stubs.Tools()["History"].Count();

            await Controller.AtualizarTodosAsync();

            var history = stubs.Tools()["History"].Values<string>().Skip(before).ToList();
            var certificate = history.FindIndex(h => h.Contains("ADD SSLCERT IPPORT=0.0.0.0:8450"));
            var integraStop = history.FindIndex(h => h.EndsWith("STOP SITE Integra17"));
            var mobileStop = history.FindIndex(h => h.EndsWith("STOP SITE Mobile17"));
            var cache = history.FindIndex(h => h.Contains("net stop W3SVC"));
            // Expected order: certificate added, then Integra17 stopped before Mobile17, and only
            // then W3SVC stopped. FindIndex gives -1 for a missing step, which the first check or
            // the chained comparisons reject. The joined history is the failure message.
            Assert.True(0 <= certificate && certificate < integraStop && integraStop < mobileStop && mobileStop < cache, string.Join("\n", history));
            // Afterwards the binding on 8450 carries the current certificate and both projects
            // report 1.1.0.
            Assert.True(CertificateController.IsUpdated(8450));
            Assert.All(Controller.Server.Projects, p => Assert.Equal("1.1.0", p.CurrentVersion));
        }

        private static string Tool(string tool, string args)
        {
            // Runs a tool without the shell and returns what it writes to standard output;
            // ReadToEnd returns only once the tool closes that stream.
            var process = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true });
            return process.StandardOutput.ReadToEnd();
        }

        [Fact]
        public async Task J18_CertificateIsInstalledUpdatedAndChecked()
        {
            // Installing with a subdomain binds the current certificate on 8460, so IsUpdated
            // starts true.
            var mobile = InstalledApi("WebApiMobile", "Mobile18", 8060, "loja18", 8460);
            Assert.True(CertificateController.IsUpdated(8460));
            try
            {
                // Publishing a certificate package with a different hash makes the bound
                // certificate outdated.
                stubs.Publish("CertificadoSSL", "FFEE0000000000000000000000000000000000AA", ("sollanix.net.pfx", "pfx2"));
                Assert.False(CertificateController.IsUpdated(8460));
                // result stays null unless the callback runs, so the assertions need the callback
                // to have reported true.
                bool? result = null;
                CertificateController.UpdateCertificate(mobile, ok => result = ok);
                Assert.True(result == true && CertificateController.IsUpdated(8460));
                result = null;
                // Installing over a binding that is already current must also report true.
                CertificateController.InstallCertificate(mobile, ok => result = ok);
                Assert.True(result);

                stubs.Publish("CertificadoSSL", "FFEE0000000000000000000000000000000000BB", ("sollanix.net.pfx", "pfx3"));
                // The bulk path must renew the binding to the third published certificate as well.
                await Controller.AtualizarCertificadoSSLAsync(new[] { mobile });
                Assert.True(CertificateController.IsUpdated(8460));
            }
            finally
            {
                // Puts the original certificate package back even when an assertion fails, since
                // J10 expects that exact hash on its subdomain binding.
                stubs.Publish("CertificadoSSL", "A1B2C3D4E5F60718293A4B5C6D7E8F9012345678", ("sollanix.net.pfx", "pfx"));
            }
        }

        [Fact]
        public void J19_HealthCheckFollowsSiteFilesAndDatabase()
        {
            // The health check is true for a freshly installed API and false once the project
            // points at "sem-banco", an id the server has no database for. The test then stops the
            // site and expects false again.
            var mobile = InstalledApi("WebApiMobile", "Mobile19", 8070, null, 0);
            Assert.True(ProjectController.TestarConfiguracaoProjeto(mobile, Controller.Server));
            Assert.False(ProjectController.TestarConfiguracaoProjeto(mobile.SetDataBase("sem-banco"), Controller.Server));
            AppCmd.StopSite("Mobile19");
            Assert.False(ProjectController.TestarConfiguracaoProjeto(mobile, Controller.Server));

            // A child project is healthy only once its folder exists and holds index.html.
            var child = new IntegraChildProject("portalservice", Folder("portal19"));
            Assert.False(ProjectController.TestarConfiguracaoProjeto(child, Controller.Server));
            Directory.CreateDirectory(child.DirectoryPath);
            File.WriteAllText(child.DirectoryPath + "\\index.html", "x");
            Assert.True(ProjectController.TestarConfiguracaoProjeto(child, Controller.Server));

            // A setup-exe project in the same folder is not healthy from index.html alone. It
            // needs MessageHubManager.exe there and a database id the server knows.
            var hub = new SetupExeProject("MessageHub", child.DirectoryPath);
            hub.SetDataBase(Database);
            Assert.False(ProjectController.TestarConfiguracaoProjeto(hub, Controller.Server));
            File.WriteAllText(child.DirectoryPath + "\\MessageHubManager.exe", "x");
            Assert.True(ProjectController.TestarConfiguracaoProjeto(hub, Controller.Server));
            Assert.False(ProjectController.TestarConfiguracaoProjeto(hub.SetDataBase("sem-banco"), Controller.Server));
        }

        [Fact]
        public void J22_ServicesAreInstalledFoundVersionedAndRemoved()
        {
            var folder = Folder("svc");
            Directory.CreateDirectory(folder);
            File.WriteAllText(folder + "\\Worker22.exe", "exe");
            // Install expects an executable named after the service in the folder; "loja" is the
            // suffix, passed the same way to ServiceExists and Uninstall.
            ServicesController.Install("Worker22", folder, "loja");
            Assert.True(ServicesController.ServiceExists("Worker22", "loja"));
            // Counts the install log lines, because a second Install of an existing service must
            // add none.
            var installs = Regex.Matches(Stubs.TodaysLog(), Regex.Escape("automaticamente (Worker22)")).Count;
            ServicesController.Install("Worker22", folder, "loja");
            Assert.Equal(installs, Regex.Matches(Stubs.TodaysLog(), Regex.Escape("automaticamente (Worker22)")).Count);
            // sc.exe creates a service whose display name differs from its name; the one-argument
            // ServiceExists finds it by name.
            Tool("sc.exe", "create Viewer22 displayname= \"Viewer22 Service\" binpath= x.exe");
            Assert.True(ServicesController.ServiceExists("Viewer22"));
            // Without its suffix, "Worker22" is not found, although it exists with "loja".
            Assert.False(ServicesController.ServiceExists("Worker22"));
            Assert.Equal(ServiceStates.SERVICE_NOT_INSTALLED, ServicesController.GetServiceState("Worker22_loja"));
            Assert.Equal("1.1", ServicesController.GetServiceVersion("CyviRelGuardian"));

            ServicesController.Uninstall("Worker22", "loja");
            Assert.False(ServicesController.ServiceExists("Worker22", "loja"));
            // The folder holds no Missing22.exe, so Install must throw, and Assert.Throws demands
            // exactly Exception.
            Assert.Throws<Exception>(() => ServicesController.Install("Missing22", folder, ""));
        }

        [Fact]
        public void J22_StateCaptionsOfferTheNextAction()
        {
            // Button captions name the action a state allows: not installed gives "Instalar",
            // running gives "Parar" and paused gives "Iniciar", while a pending stop shows
            // "Atualizando". GetServiceStateString gives the state itself.
            Assert.Equal("Instalar", ServiceStates.SERVICE_NOT_INSTALLED.GetServiceStateStringButton());
            Assert.Equal("Parar", ServiceStates.SERVICE_RUNNING.GetServiceStateStringButton());
            Assert.Equal("Iniciar", ServiceStates.SERVICE_PAUSED.GetServiceStateStringButton());
            Assert.Equal("Atualizando", ServiceStates.SERVICE_STOP_PENDING.GetServiceStateStringButton());
            Assert.Equal("Não Instalado", ServiceStates.SERVICE_NOT_INSTALLED.GetServiceStateString());
        }

        [Fact]
        public void J23_AgentServicesAreReplacedFromThePublishedPackageAndCreated()
        {
            // Packages whose ids end in "New" supply the agent executables. InstallNewServices
            // must create the services under the underscored names at the published 2.0.0.
            stubs.Publish("CyviRelServiceNew", "2.0.0", ("CyviRelServiceVersion.txt", "2.0.0"), ("CyviRelService.exe", "svc"));
            stubs.Publish("CyviRelGuardianNew", "2.0.0", ("CyviRelGuardianVersion.txt", "2.0.0"), ("CyviRelGuardian.exe", "guard"));

            Controller.InstallNewServices();

            Assert.Equal("2.0.0", ServicesController.GetServiceVersion("CyviRel_Service"));
            Assert.Equal("2.0.0", ServicesController.GetServiceVersion("CyviRel_Guardian"));
            Assert.True(ServicesController.ServiceExists("CyviRel_Service"));
            Assert.True(ServicesController.ServiceExists("CyviRel_Guardian"));
            // Both services are removed at the end so they are not left installed.
            ServicesController.Uninstall("CyviRel_Service");
            ServicesController.Uninstall("CyviRel_Guardian");
        }

        [Fact]
        public void J25_RuntimeIsInstalledOnlyWithVersionEight()
        {
            var net8 = new RuntimeNet8();
            // The test writes the shared host version under the 64-bit dotnet setup key in the
            // local machine hive. With "7.0.20" RuntimeNet8 must report not installed; with
            // "8.0.10" it must report installed.
            var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost");
            try
            {
                key.SetValue("Version", "7.0.20");
                Assert.False(net8.IsInstalled);
            }
            finally
            {
                // finally writes "8.0.10" even if the first assertion fails, leaving the key in
                // the state the last two assertions need.
                key.SetValue("Version", "8.0.10");
            }
            Assert.True(net8.IsInstalled);
            Assert.True(new HostingBundle6().IsInstalled);
        }

        [Fact]
        public void J26_FormSetupIsDownloadedAndStarted()
        {
            var marker = Path.Combine(stubs.DataFolder, "setup-started");
            var setup = Path.Combine(stubs.DataFolder, "CyviRelSetup.exe");
            // Compiles a small executable with CodeDOM that writes its arguments, joined by
            // spaces, to the marker file. This shows that the setup was started and with what
            // arguments.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = setup },
                "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(@\"" + marker + "\", string.Join(\" \", args)); } }");
            Assert.Empty(compiled.Errors);
            // The compiled file is copied into the api folder both before and after Publish, which
            // receives the executable read as text; the second copy leaves the exact compiled
            // bytes at that path.
            File.Copy(setup, Path.Combine(stubs.DataFolder, "api", "CyviRelForm-CyviRelSetup.exe"), true);
            stubs.Publish("CyviRelForm", "3.0.0", ("CyviRelSetup.exe", File.ReadAllText(setup)));
            File.Copy(setup, Path.Combine(stubs.DataFolder, "api", "CyviRelForm-CyviRelSetup.exe"), true);

            var done = new ManualResetEventSlim();
            // DownloadForm signals completion through its first callback, and the test allows 30
            // seconds for it.
            FilesController.DownloadForm((sender, e) => done.Set(), progress => { });
            Assert.True(done.Wait(30000));
            AppCmd.UpdateAtualizadorForm();
            // Polls up to 100 times at 100 ms, about 10 seconds, for the started setup to write
            // the marker.
            for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            // The setup must have been started with the single argument "/silent".
            Assert.Equal("/silent", File.ReadAllText(marker));
        }
    }
}
