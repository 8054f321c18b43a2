/*
 * Contract for handlers that manage one kind of ClientProject through its lifecycle: version
 * checks, saving and removal, and install, uninstall, update and edit, each with Before and After
 * hooks. Install, Update and Edit return nothing and report completion through a finishEvent
 * callback taking a success flag and a message. They also take an optional progress callback with
 * a message and a number. Update and its hooks also come in Task-returning forms that accept a
 * CancellationToken.
 */
using System;
using System.Threading.Tasks;
using PelsaRel.Functions;
using PelsaRel.Models;

namespace PelsaRel.Handlers
{
    public interface IClientProjectHandler<T>  where T : ClientProject
    {
        /// <summary>
        /// Read-only id of the handler's process, exposed as a Guid.
        /// </summary>
        Guid ProcessId { get; }
        bool IsUpdated(T project);

        bool SaveNewProject(T project);
        void Remove(T project);

        bool UpdateVersion(T project);

        string GetInstalledVersion(T project);

        string Details(T project);

        bool BeforeInstall(T project);
        /// <summary>
        /// The progress parameter defaults to null, so implementations must work when no progress
        /// callback is given.
        /// </summary>
        void Install(T project, Action<bool, string> finishEvent, Action<string, int> progress = null);
        bool ReInstall(T project);

        bool AfterInstall(T project);

        bool BeforeUninstall(T project);
        void Uninstall(T project);
        bool AfterUninstall(T project);

        bool BeforeUpdate(T project);
        /// <summary>
        /// The token defaults to CancellationToken.None when omitted, so callers can leave out
        /// cancellation.
        /// </summary>
        Task<bool> BeforeUpdateAsync(T project, System.Threading.CancellationToken cancellationToken = default);
        void Update(T project, Action<bool, string> finishEvent, Action<string, int> progress = null);
        Task<bool> UpdateAsync(T project, System.Threading.CancellationToken cancellationToken = default);
        bool AfterUpdate(T project);
        Task<bool> AfterUpdateAsync(T project, System.Threading.CancellationToken cancellationToken = default);

        bool BeforeEdit(T project);
        void Edit(T project, Action<bool, string> finishEvent, Action<string, int> progress = null);
        /// <summary>
        /// The extra updateDatabase flag lets the caller choose whether database state is refreshed
        /// after an edit.
        /// </summary>
        bool AfterEdit(T project, bool updateDatabase);
    }
}
