/*
 * Picks a handler for one client project and forwards each lifecycle operation to it, always
 * passing the project captured at construction. The constructor compares the project's exact
 * runtime type against three known project types. A subclass of one of them matches none of the
 * checks and, like any unknown type, falls back to the API client handler. The wrapper methods add
 * no logic of their own, so callers can drive the install, edit, update and uninstall steps
 * without knowing the concrete handler.
 */
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRel.Handlers
{
    public class ProjectHandlerFactory
    {
        /// <summary>
        /// Set once in the constructor and passed to every forwarded call, so one factory instance
        /// serves exactly one project.
        /// </summary>
        private readonly ClientProject project;
        public ProjectHandlerFactory(Server server, ClientProject project)
        {
            this.project = project;
            // GetType().Equals needs an exact type match rather than assignability. A null project
            // throws a NullReferenceException here before any handler is chosen.
            if (project.GetType().Equals(typeof(APIClientProject)))
            {
                Handler = new APIClientProjectHandler();
                return;
            }
            if (project.GetType().Equals(typeof(DesktopApplicationProject)))
            {
                Handler = new DesktopApplicationProjectHandler();
                return;
            }
            if (project.GetType().Equals(typeof(SetupExeProject)))
            {
                Handler = new SetupExeProjectHandler();
                return;
            }
            // Fallback for every project type not matched above.
            Handler = new APIClientProjectHandler();
        }
        /// <summary>
        /// The private setter keeps the handler fixed after construction, so all calls on this
        /// factory go to the same handler.
        /// </summary>
        public IClientProjectHandler<ClientProject> Handler { get; private set; }
        /// <summary>
        /// Read from the chosen handler on each access rather than stored in the factory.
        /// </summary>
        public Guid ProcessId => Handler.ProcessId;

        public bool IsUpdated() => Handler.IsUpdated(project);

        public bool SaveNewProject() => Handler.SaveNewProject(project);

        public void Remove() => Handler.Remove(project);

        public bool UpdateVersion() => Handler.UpdateVersion(project);

        public string GetInstalledVersion() => Handler.GetInstalledVersion(project);

        public string Details() => Handler.Details(project);

        public bool BeforeInstall() => Handler.BeforeInstall(project);

        /// <summary>
        /// finishEvent is required, while progress may be left null; both are passed through
        /// unchanged.
        /// </summary>
        public void Install(Action<bool, string> finishEvent, Action<string, int> progress = null) => Handler.Install(project, finishEvent, progress);

        public bool ReInstall() => Handler.ReInstall(project);

        public bool AfterInstall() => Handler.AfterInstall(project);

        public bool BeforeEdit() => Handler.BeforeEdit(project);

        public void Edit(Action<bool, string> finishEvent, Action<string, int> progress = null) => Handler.Edit(project, finishEvent, progress);

        public bool AfterEdit(bool updateDatabase) => Handler.AfterEdit(project, updateDatabase);

        public bool BeforeUninstall() => Handler.BeforeUninstall(project);

        public void Uninstall() => Handler.Uninstall(project);

        public bool AfterUninstall() => Handler.AfterUninstall(project);

        public bool BeforeUpdate() => Handler.BeforeUpdate(project);

        public void Update(Action<bool, string> finishEvent, Action<string, int> progress = null) => Handler.Update(project, finishEvent, progress);

        public bool AfterUpdate() => Handler.AfterUpdate(project);

        public Task<bool> BeforeUpdateAsync(CancellationToken cancellationToken) => Handler.BeforeUpdateAsync(project, cancellationToken);

        public Task<bool> UpdateAsync(CancellationToken cancellationToken) => Handler.UpdateAsync(project, cancellationToken);

        public Task<bool> AfterUpdateAsync(CancellationToken cancellationToken) => Handler.AfterUpdateAsync(project, cancellationToken);
    }
}
