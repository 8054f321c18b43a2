/*
 * Runs the lifecycle steps for setup-executable projects, which consist of Windows services and an
 * optional desktop shortcut, each named per instance. The project type looked up by ProjectID
 * supplies the service names, executable names and shortcut name. Each name gets "_" plus the
 * instance name appended when an instance is set. Before an update the services are stopped, and
 * afterwards they are started again; a service named MessageHub (with the same suffix) is stopped
 * or started alongside MessageHubService when it exists. Uninstall stops and removes the services
 * and deletes the shortcut, while install ends by recording the version and creating the shortcut.
 */
using PelsaRel.Constantes;
using PelsaRel.Exceptions;
using PelsaRel.Models.ClientProjects;
using IWshRuntimeLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRel.Handlers
{
    public class SetupExeProjectHandler : ClientProjectHandler
    {
        /// <summary>
        /// Shared application instance captured at construction; Edit reads its Server to test the
        /// project configuration.
        /// </summary>
        public readonly ApplicationController controller;
        public SetupExeProjectHandler()
        {
            controller = ApplicationController.Instancia;
        }

        private void CreateDesktopShortcut(SetupExeProject project)
        {
            var type = ClientProjectsTypes.GetType(project.ProjectID);
            // Project types with no shortcut name get no desktop shortcut.
            if (string.IsNullOrWhiteSpace(type.Shortcut)) return;

            // The path is built with the same inputs BeforeUninstall uses to delete the shortcut;
            // for example, shortcut "Hub" and instance "A" give "Hub_A.lnk" on the current user's
            // desktop.
            string shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{GetShortcutName(type.Shortcut, project.InstanceName)}.lnk");
            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutLocation);

            // The description and the target are fixed to the message hub entries whatever the
            // project type, and the target is resolved inside the project directory.
            shortcut.Description = ClientProjectsTypes.MESSAGE_HUB.Name;
            shortcut.IconLocation = Path.Combine(project.DirectoryPath, "MessageHubManager.exe");
            shortcut.TargetPath = Path.Combine(project.DirectoryPath, "MessageHubManager.exe");
            // Empty when no instance is set, otherwise " -i A" for instance "A", with the leading
            // space kept in the argument string.
            shortcut.Arguments = GetInstanceArgs(project.InstanceName);
            shortcut.RelativePath = project.DirectoryPath;
            shortcut.Save();
        }

        /// <summary>
        /// A blank or whitespace instance returns the base name unchanged; otherwise
        /// "MessageHubService" with instance "A" becomes "MessageHubService_A". Every service
        /// lookup, start and stop in this class uses this rule.
        /// </summary>
        private string GetServiceName(string serviceName, string instanceName)
        {
            if (string.IsNullOrWhiteSpace(instanceName)) return serviceName;
            return serviceName + "_" + instanceName;
        }

        /// <summary>
        /// Same suffix rule as GetServiceName, applied to shortcut file names.
        /// </summary>
        private string GetShortcutName(string name, string instanceName)
        {
            if (string.IsNullOrWhiteSpace(instanceName)) return name;
            return name + "_" + instanceName;
        }

        private string GetInstanceArgs(string instanceName)
        {
            if (string.IsNullOrWhiteSpace(instanceName)) return string.Empty;
            return " -i " + instanceName;
        }

        /// <summary>
        /// For this project type the details are only the instance name, which may be null or
        /// empty.
        /// </summary>
        public override string Details(Models.ClientProject project)
        {
            var setup = (SetupExeProject)project;
            return setup.InstanceName;
        }

        /// <summary>
        /// Starts every configured service under its instance-specific name without first checking
        /// that it exists, unlike BeforeUpdate. Whenever MessageHubService is in the list, the
        /// MessageHub service is also started if it exists. Any exception reaches the caller.
        /// </summary>
        public override bool AfterUpdate(Models.ClientProject project)
        {
            var setupExeProject = (SetupExeProject)project;
            foreach (var service in ClientProjectsTypes.GetType(setupExeProject.ProjectID).Services)
            {
                ServicesController.Start(GetServiceName(service, setupExeProject.InstanceName));
                if (service.Equals("MessageHubService"))
                {
                    OldMessageHubServiceAction(setupExeProject.InstanceName, false);
                }
            }
            return true;
        }

        /// <summary>
        /// Same steps as AfterUpdate inside a task from Task.Factory.StartNew. Failures, including
        /// a project of another type failing the cast, are logged and become a false result rather
        /// than a faulted task. The token only stops the task from starting if it is already
        /// cancelled, because the loop never checks it.
        /// </summary>
        public override Task<bool> AfterUpdateAsync(Models.ClientProject project, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var setupExeProject = (SetupExeProject)project;
                    foreach (var service in ClientProjectsTypes.GetType(setupExeProject.ProjectID).Services)
                    {
                        ServicesController.Start(GetServiceName(service, setupExeProject.InstanceName));
                        if (service.Equals("MessageHubService"))
                        {
                            OldMessageHubServiceAction(setupExeProject.InstanceName, false);
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Functions.LogsCyviRel.Write(Functions.LogLevels.Information, project.ProjectID, Functions.LogTypes.Error, "AfterUpdateAsync " + ex.Message);
                    return false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Stops each configured service that exists and skips the missing ones, stopping
        /// MessageHub alongside MessageHubService. Unlike BeforeUpdateAsync, it does not check for
        /// running processes.
        /// </summary>
        public override bool BeforeUpdate(Models.ClientProject project)
        {
            var setupExeProject = (SetupExeProject)project;
            foreach (var service in ClientProjectsTypes.GetType(setupExeProject.ProjectID).Services)
            {
                string nomeServico = GetServiceName(service, setupExeProject.InstanceName);
                if (ServicesController.ServiceExists(nomeServico))
                {
                    ServicesController.Stop(nomeServico);
                }
                if (service.Equals("MessageHubService"))
                {
                    OldMessageHubServiceAction(setupExeProject.InstanceName, true);
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects the update with a ValidationException if a process with any of the type's
        /// executable names is running. This check runs first, so no service is stopped when it
        /// fails. The exception is logged and rethrown, so the returned task faults instead of
        /// yielding false, unlike AfterUpdateAsync.
        /// </summary>
        public override Task<bool> BeforeUpdateAsync(Models.ClientProject project, CancellationToken cancellationToken = default)
        {
            return Task.Factory.StartNew(() =>
            {
                try { 
                    var setup = (SetupExeProject)project;
                    var type = ClientProjectsTypes.GetType(setup.ProjectID);
                    //Verificar se o Process está em execução
                    foreach (var name in type.NamesExe)
                    {
                        // Executable names carry no instance suffix, so a matching process from
                        // any instance blocks the update.
                        var process = Process.GetProcessesByName(name);
                        if (process.Length > 0)
                        {
                            throw new ValidationException($"Foi verificado que o processo: {name} está em execução. Por favor, feche o processo e tente novamente!");
                        }
                    }

                    foreach (var service in type.Services)
                    {
                        string nomeServico = GetServiceName(service, setup.InstanceName);
                        if (ServicesController.ServiceExists(nomeServico))
                        {
                            ServicesController.Stop(nomeServico);
                        }
                        if (service.Equals("MessageHubService"))
                        {
                            OldMessageHubServiceAction(setup.InstanceName, true);
                        }
                    }
                    return true;
                }
                catch(Exception ex)
                {
                    Functions.LogsCyviRel.Write(Functions.LogLevels.Information, project.ProjectID, Functions.LogTypes.Error, "BeforeUpdateAsync " + ex.Message);
                    throw;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Builds the name MessageHub with the same instance suffix and does nothing if no such
        /// service exists. Otherwise it stops the service when stop is true and starts it when stop
        /// is false.
        /// </summary>
        private void OldMessageHubServiceAction(string instanceName, bool stop)
        {
            string nomeAntigoServico = GetServiceName("MessageHub", instanceName);
            if (!ServicesController.ServiceExists(nomeAntigoServico))
            {
                return;
            }

            if (stop)
            {
                ServicesController.Stop(nomeAntigoServico);
            }
            else
            {
                ServicesController.Start(nomeAntigoServico);
            }

        }

        /// <summary>
        /// Each configured service that exists is stopped and then uninstalled. Uninstall receives
        /// the base name and the instance separately rather than the composed name. The method then
        /// deletes the desktop shortcut and returns true, while errors from the services or the
        /// file deletion reach the caller.
        /// </summary>
        public override bool BeforeUninstall(Models.ClientProject project)
        {
            var setup = (SetupExeProject)project;
            var type = ClientProjectsTypes.GetType(setup.ProjectID);
            foreach (var service in type.Services)
            {
                string nomeServico = GetServiceName(service, setup.InstanceName);
                if (ServicesController.ServiceExists(nomeServico))
                {
                    ServicesController.Stop(nomeServico);
                    ServicesController.Uninstall(service, setup.InstanceName);
                }
            }

            // The existence check keeps a missing shortcut from being treated as an error.
            if (System.IO.File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{GetShortcutName(type.Shortcut, setup.InstanceName)}.lnk")))
            {
                System.IO.File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{GetShortcutName(type.Shortcut, setup.InstanceName)}.lnk"));
            }
            return true;
        }

        public override bool AfterInstall(Models.ClientProject project)
        {
            // The version and the last-update time (local time) are set before the cast below, so
            // they are already recorded even if the cast fails.
            project.SetCurrentVersion(GetInstalledVersion(project));
            project.SetLastUpdate(DateTime.Now);
            var setupExeProject = (SetupExeProject)project;
            CreateDesktopShortcut(setupExeProject);
            return true;
        }

        public override void Edit(Models.ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        {
            // Tests the configuration again against the controller's server and stores the result
            // as the status before the save is attempted.
            project.Status = Controllers.ProjectController.TestarConfiguracaoProjeto(project, controller.Server);
            progress?.Invoke("Salvando Informações na Nuvem", 90);
            // On save failure finishEvent gets false with an error message and the 100% progress
            // step is skipped. finishEvent must not be null, while progress may be.
            if (!SaveEditedProject(project))
            {
                finishEvent.Invoke(false, "Erro ao salvar dados na nuvem");
                return;
            }
            progress?.Invoke("Edição de projeto concluída", 100);
            finishEvent.Invoke(true, "Sucesso");
        }
    }
}
