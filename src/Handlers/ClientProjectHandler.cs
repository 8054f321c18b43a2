/*
 * Runs a client project through install, reinstall, update (callback and async forms) and
 * uninstall on this machine. It chains FilesController file steps with calls to the shared
 * ApplicationController, which keeps the project's remote record. Each flow runs a Before hook,
 * the file steps, an After hook, then a save or a version update. Apart from that first hook, a
 * flow stops at the first step that returns false. The virtual hooks here succeed without doing
 * anything, so subclasses add their own work at fixed points. Install and Update report through
 * finishEvent and progress callbacks, while ReInstall and UpdateAsync return a bool and write
 * failures to the log.
 */
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Functions;
using PelsaRel.Models;
using System;
using System.IO;

namespace PelsaRel.Handlers
{
    /// <summary>
    /// Every instance gets its own ProcessId and takes the controller singleton, so handlers can be
    /// created freely without sharing state beyond that singleton.
    /// </summary>
    public class ClientProjectHandler : IClientProjectHandler<ClientProject>
    {

        /// <summary>
        /// Shared ApplicationController singleton; every remote add, update, remove and version
        /// push in this class goes through it.
        /// </summary>
        private readonly ApplicationController controller;
        /// <summary>
        /// Holds the progress callback of the most recent Install, Update or Edit call; it is
        /// protected so overrides can report on the same channel.
        /// </summary>
        protected Action<string, int> _progress;

        public ClientProjectHandler()
        {
            controller = ApplicationController.Instancia;
            // A fresh Guid on each construction, so two handler instances never report the same
            // ProcessId.
            ProcessId = Guid.NewGuid();
        }

        public Guid ProcessId { get; }

        /// <summary>
        /// Faz o Download do projeto apenas
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="progress"></param>
        public void Download(string projectId, Action<bool> callBack, Action<int> progress)
        {
            // Returns as soon as the download starts; callBack(true) fires later from the
            // completion handler, after the WebClient passed as sender is disposed.
            try
            {
                /*
                 *  esse metodo demora! Só retorna o resultado quando o download já foi concluido o
                 *  status de progresso fica sendo alterado por meio de eventos.
                 */
                FilesController.Download(projectId, (send, a) =>
                {
                    (send as System.Net.WebClient).Dispose();
                    LogsCyviRel.Write(LogLevels.Information, projectId, LogTypes.Information, "WebClient DISPOSED");
                    // Install, Update and Edit carry on their remaining steps inside this
                    // callback, so those steps run when the download completes rather than on the
                    // caller's stack.
                    callBack.Invoke(true);
                }, progress);
            }
            catch (Exception erro)
            {
                // Reached when starting the download throws; the caller then sees the same false
                // as a failed download.
                callBack.Invoke(false);
            }
        }

        /// <summary>
        /// Execução após a instalação ser concluída
        /// </summary>
        public virtual bool AfterInstall(ClientProject project)
        {
            // Default succeeds with no work; Install and ReInstall fail with an error message when
            // an override returns false.
            return true;
        }

        /// <summary>
        /// Execução apos a reinstalação
        /// </summary>
        public virtual bool AfterReInstall(ClientProject project)
        {
            // Marks the project active and persists it; the controller's result becomes the return
            // value, so a failed remote update makes ReInstall return false.
            project.SetStatus(true);
            return controller.UpdateProject(project);
        }

        /// <summary>
        /// Execução apos a desinstalação
        /// </summary>
        public virtual bool AfterUninstall(ClientProject project)
        {
            // Uninstall calls this only for project types other than IntegraChildProject and does
            // not read the result.
            return true;
        }

        /// <summary>
        /// Execução apos a atualização
        /// </summary>
        public virtual bool AfterUpdate(ClientProject project)
        {
            // Called by both branches of Update after the files are replaced; returning false ends
            // the update before the version is saved.
            return true;
        }

        /// <summary>
        /// Execução antes da instalação
        /// </summary>
        public virtual bool BeforeInstall(ClientProject project)
        {
            // Install ignores this result and goes on to download, while ReInstall stops and
            // returns false when it is false.
            return true;
        }

        /// <summary>
        /// Execução antes da desinstalação
        /// </summary>
        public virtual bool BeforeUninstall(ClientProject project)
        {
            // Returning false makes Uninstall skip everything, including removing the remote
            // record.
            return true;
        }

        /// <summary>
        /// Execução antes da aditualização
        /// </summary>
        public virtual bool BeforeUpdate(ClientProject project)
        {
            // Update does not read this result; it continues to the download check either way.
            return true;
        }

        /// <summary>
        /// Detalhes do projeto
        /// </summary>
        public virtual string Details(ClientProject project)
        {
            // Default description is an empty string.
            return string.Empty;
        }

        /// <summary>
        /// Retorna a versão do projeto instalada
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public virtual string GetInstalledVersion(ClientProject project)
        {
            // Any failure is logged and rethrown, so callers such as IsUpdated and UpdateVersion
            // receive the exception.
            try
            {
                // The project type may name a version file inside the project directory; an
                // unknown type or a null FileVersion both end up as an empty string.
                string fileVersion = ClientProjectsTypes.GetType(project.ProjectID)?.FileVersion ?? string.Empty;
                LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Information, $"fileVersion: {fileVersion}");

                string version;
                if (string.IsNullOrEmpty(fileVersion))
                {
                    // Without a version file the stored CurrentVersion is used, and a project that
                    // never had one reports "0.0.0".
                    version = project.CurrentVersion == null ? "0.0.0" : project.CurrentVersion;
                    LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Information, $"Version returned: {version}");
                    return version;
                }

                // Plain concatenation with a backslash: DirectoryPath "C:\App" and fileVersion
                // "ver.txt" give "C:\App\ver.txt"; unlike the file moves, no %TEMP% expansion is
                // applied here.
                string versionFile = project.DirectoryPath + $"\\{fileVersion}";
                if (!File.Exists(versionFile))
                {
                    // Thrown inside the try, so it is logged by the catch below and then reaches
                    // the caller.
                    throw new ArgumentException($"Não foi possível localizar o arquivo de versão {fileVersion}");
                }

                // Only the first line counts, trimmed: a file whose first line is " 2.1.0 "
                // returns "2.1.0"; an empty file makes the index throw, which also goes through
                // the catch.
                version = File.ReadAllLines(versionFile)[0].Trim();
                LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Information, $"Version returned: {version}");
                return version;
            }
            catch
            {
                LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Information, $"Empty version returned with error");
                // Bare throw keeps the original exception and stack for the caller.
                throw;
            }         
        }

        /// <summary>
        /// Instala um projeto (da baixa o projeto, descompacta e substitui arquivos)
        /// </summary>
        /// <param name="project"></param>
        public void Install(ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        {
            // A null progress is replaced with a no-op, so the later Invoke calls need no null
            // checks.
            progress ??= new Action<string, int>((a, b) => { });
            this._progress = progress;

            progress.Invoke("Preparando para instalar", 0);
            // The hook's result is not checked; the install goes on to download regardless.
            BeforeInstall(project);

            progress.Invoke("Iniciando Download", 10);
            // Install returns right after the download starts; every later step and finishEvent
            // run inside this callback once the download ends.
            Download(project.ProjectID, (downloadSuccess) =>
            {
                //verifica se o download foi concluido com sucesso
                if (downloadSuccess)
                {
                    // Extraction must succeed before any file is moved into the project directory;
                    // a failed unzip ends the install with nothing moved.
                    progress.Invoke("Substituindo Arquivos", 70);
                    if (!FilesController.Unzip(project.ProjectID))
                    {
                        finishEvent.Invoke(false, "Erro ao extrair arquivos");
                        return;
                    }

                    // A DirectoryPath beginning with the literal "%TEMP%\" is rewritten to the
                    // machine temp path, e.g. "%TEMP%\App" becomes "<temp path>App", since
                    // GetTempPath already ends with a separator.
                    if (!FilesController.MoveFilesWithoutBackup(project.ProjectID
                        , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                        , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                    {
                        finishEvent.Invoke(false, "Erro ao substituir arquivos");
                        return;
                    }

                    progress.Invoke("Finalizando Instalação", 80);
                    if (!AfterInstall(project))
                    {
                        finishEvent.Invoke(false, "Erro ao finalizar instalação arquivos");
                        return;
                    }

                    progress.Invoke("Salvando Informações na Nuvem", 90);
                    // The remote record is added only after files and AfterInstall succeed, so an
                    // install that fails earlier does not create it.
                    if (!SaveNewProject(project))
                    {
                        finishEvent.Invoke(false, "Erro ao salvar dados na nuvem");
                        return;
                    }

                    progress.Invoke("Instalação Concluida", 100);
                    finishEvent.Invoke(true, "Sucesso");
                }
                else
                {
                    finishEvent.Invoke(false, "Erro ao realizar o download");
                    return;
                }

            }, (p) =>
            {
                // Maps download percent into the 10–60 band with integer division: p=0 gives 10,
                // p=33 gives 26, p=100 gives 60, which stays below the 70 reported after the
                // download.
                progress($"Baixando arquivos ({p}%)", (p / 2) + 10);
            });

        }

        /// <summary>
        /// Refaz a instalação do projeto
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public bool ReInstall(ClientProject project)
        {
            // Unlike Install there is no download or unzip: it rebuilds the directories and moves
            // files from what FilesController already holds, then refreshes the remote state.
            try
            {
                // Reuses the install hook, so overrides of BeforeInstall also apply to reinstalls.
                if (!BeforeInstall(project)) return false;

                //limpa apenas os diretórios temporários
                if (!FilesController.CleanDirIntegraService(project.ProjectID, project.DirectoryPath))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao refazer os diretórios temporários");
                    return false;
                }

                if (!FilesController.MoveFilesWithoutBackup(project.ProjectID
                    , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                    , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao substituir arquivos");
                    return false;
                }

                if (!AfterInstall(project))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao substituir arquivos");
                    return false;
                }

                // In the base class this marks the project active and saves it; UpdateVersion then
                // pushes the version read from disk, so both remote writes must succeed.
                if (!AfterReInstall(project))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao atualizar os dados no servidor remoto");
                    return false;
                }

                if (!UpdateVersion(project))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao atualizar os dados no servidor remoto");
                    return false;
                }

                return true;
            }
            catch (Exception error)
            {
                // Every exception, including one rethrown by GetInstalledVersion through
                // UpdateVersion, becomes a logged false instead of reaching the caller.
                LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, error.Message);
                return false;
            }

        }

        /// <summary>
        /// Verifica se o o projeto está atualizado
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public virtual bool IsUpdated(ClientProject project)
        {
            // GetInstalledVersion may throw, and that exception reaches the caller unchanged.
            return controller.ProjectIsUpdated(project.ProjectID, GetInstalledVersion(project));
        }

        /// <summary>
        /// Remove um projeto da base de dados do CyviRel
        /// </summary>
        /// <param name="project"></param>
        public void Remove(ClientProject project)
        {
            // Only the stored record is removed here; Uninstall deletes the local files
            // afterwards.
            controller.RemoveProject(project);
        }

        /// <summary>
        /// Salva um novo projeto na Nuvem
        /// </summary>
        public bool SaveNewProject(ClientProject project)
        {
            return controller.AddProject(project);
        }

        /// <summary>
        /// Updates an existing record, whereas SaveNewProject adds one; Edit flows use this after
        /// changing the project.
        /// </summary>
        public bool SaveEditedProject(ClientProject project)
        {
            return controller.UpdateProject(project);
        }

        /// <summary>
        /// Uninstall um projeto da base de dados e deletando os arquivos do projeto no cliente
        /// </summary>
        public void Uninstall(ClientProject project)
        {
            if (BeforeUninstall(project))
            {

                // Keeps only the last dot-separated part of the runtime type name, e.g.
                // "A.B.IntegraChildProject" gives "IntegraChildProject".
                string[] projectClassNames = project.GetType().ToString().Split('.');
                string projectClassName = projectClassNames[projectClassNames.Length - 1];

                // The record is removed before any file is deleted.
                Remove(project);

                // IntegraChildProject instances delete while passing the ignored-file list and
                // skip AfterUninstall; every other type deletes without that list and then runs
                // AfterUninstall.
                if (projectClassName.Equals("IntegraChildProject"))
                {
                    string[] IgnoredFiles = ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID).ToArray();
                    FilesController.DeleteProject(project, IgnoredFiles);
                }
                else
                {
                    FilesController.DeleteProject(project);
                    AfterUninstall(project);
                }

            }
        }

        /// <summary>
        /// Reads the installed version, stamps the local time as last update, then pushes both; an
        /// exception from GetInstalledVersion escapes before anything is sent.
        /// </summary>
        public virtual bool UpdateVersion(ClientProject project)
        {

            project.SetCurrentVersion(GetInstalledVersion(project));
            project.SetLastUpdate(DateTime.Now);

            return controller.UpdateVersionProject(project);

        }

        /// <summary>
        /// Atualiza um projeto já instalado (da baixa o projeto, descompacta e substitui arquivos)
        /// </summary>
        /// <param name="project"></param>
        public void Update(ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        {
            progress ??= new Action<string, int>((a, b) => { });
            // Same progress handling as Install, so overrides can report through _progress during
            // an update.
            this._progress = progress;

            progress.Invoke("Preparando para instalar", 0);
            // Like Install, the hook result is not checked before continuing.
            BeforeUpdate(project);

            // Downloads again when FilesController reports the package missing or out of date;
            // otherwise it skips to the already-downloaded branch below.
            if (!FilesController.IsDownloadedAndAtualized(project.ProjectID))
            {
                progress.Invoke("Iniciando Download", 10);
                Download(project.ProjectID, (downloadSuccess) =>
                {
                    //verifica se o download foi concluido com sucesso
                    if (downloadSuccess)
                    {
                        progress.Invoke("Excluindo downloads antigos", 60);
                        // Older download files are cleared only after the new download has
                        // succeeded, so a failed download keeps what was there.
                        if (!FilesController.ClearOldDownloadFiles(project.ProjectID))
                        {
                            finishEvent(false, "Erro ao excluir downloads antigos");
                            return;
                        }

                        progress.Invoke("Descompactando Arquivos", 70);
                        if (!FilesController.Unzip(project.ProjectID))
                        {
                            finishEvent(false, "Erro ao extrair arquivos");
                            return;
                        }

                        progress.Invoke("Substituindo Arquivos", 75);
                        // The project directories are prepared before files are replaced; a
                        // failure here stops the update before any file changes.
                        if (!FilesController.CleanDirIntegraService(project.ProjectID, project.DirectoryPath))
                        {
                            finishEvent(false, "Erro ao criar os diretórios temporários");
                            return;
                        }

                        // In this branch GRDESKTOP projects get MoveFilesWithoutBackup while all
                        // others use ReplaceFiles.
                        if (project.ProjectID.Equals(ClientProjectsTypes.GRDESKTOP.Id))
                        {
                            if (!FilesController.MoveFilesWithoutBackup(project.ProjectID
                                    , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                                    , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                            {
                                finishEvent(false, "Erro ao substituir arquivos");
                                return;
                            }
                        }
                        else if (!FilesController.ReplaceFiles(project.ProjectID
                                , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                                , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                            {
                                finishEvent(false, "Erro ao substituir arquivos");
                                return;
                            }

                        progress.Invoke("Finalizando Instalação", 80);
                        if (!AfterUpdate(project))
                        {
                            finishEvent(false, "Erro ao finalizar instalação arquivos");
                            return;
                        }

                        progress.Invoke("Salvando Informações na Nuvem", 90);

                        // An update pushes the version read after AfterUpdate, rather than adding
                        // a new record as Install does.
                        if (!UpdateVersion(project))
                        {
                            finishEvent(false, "Erro ao salvar dados na nuvem");
                            return;
                        }

                        progress.Invoke("Atualização Concluida", 100);
                        finishEvent(true, "Sucesso");
                    }
                    else
                    {
                        // downloadSuccess is always false in this branch, so this reports failure.
                        finishEvent(downloadSuccess, "Erro ao realizar o download");
                        return;
                    }

                }, (p) =>
                {
                    progress($"Baixando arquivos ({p}%)", (p / 2) + 10);
                });
            }
            else
            {

                // Se o projeto já estiver baixado faz  atualiz o Unzip

                if (!FilesController.IsExtractedAndAtualized(project.ProjectID))
                {
                    progress.Invoke("Descompactando Arquivos", 70);
                    if (!FilesController.Unzip(project.ProjectID))
                    {
                        finishEvent(false, "Erro ao extrair arquivos");
                        return;
                    }
                }

                progress.Invoke("Substituindo Arquivos", 75);
                if (!FilesController.CleanDirIntegraService(project.ProjectID, project.DirectoryPath))
                {
                    finishEvent(false, "Erro ao criar os diretórios temporários");
                    return;
                }

                // In this branch every project type uses ReplaceFiles, GRDESKTOP included.
                if (!FilesController.ReplaceFiles(project.ProjectID, project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath()), ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                {
                    finishEvent(false, "Erro ao substituir arquivos");
                    return;
                }

                progress.Invoke("Finalizando Instalação", 80);
                if (!AfterUpdate(project))
                {
                    finishEvent(false, "Erro ao finalizar instalação arquivos");
                    return;
                }

                progress.Invoke("Salvando Informações na Nuvem", 90);

                if (!UpdateVersion(project))
                {
                    finishEvent(false, "Erro ao salvar dados na nuvem");
                    return;
                }

                progress.Invoke("Atualização Concluida", 100);
                finishEvent(true, "Sucesso");
            }
        }

        /// <summary>
        /// Antes de editar as informações do projeto
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public virtual bool BeforeEdit(ClientProject project)
        {
            // Default allows the edit; the desktop handler overrides it to run its install
            // preparation.
            return true;
        }

        /// <summary>
        /// Edita as informações de conexão com o banco de dados (verifica existência do banco e recria tabelas do projeto selecionado)
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public virtual void Edit(ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        { }

        /// <summary>
        /// Depois de editar as informações do projeto
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public virtual bool AfterEdit(ClientProject project, bool updateDatabase)
        {
            // The base hook does not read updateDatabase and simply succeeds.
            return true;
        }

        /// <summary>
        /// Completed task with true; overrides can do asynchronous preparation before UpdateAsync
        /// touches files.
        /// </summary>
        public virtual System.Threading.Tasks.Task<bool> BeforeUpdateAsync(ClientProject project, System.Threading.CancellationToken cancellationToken = default)
        {            
            return System.Threading.Tasks.Task.FromResult(true);
        }

        /// <summary>
        /// Async counterpart of Update without download or unzip: it works from files
        /// FilesController already holds, and it returns false on failed steps but rethrows
        /// exceptions.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<bool> UpdateAsync(ClientProject project, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                // Hook result checked first; false returns before any directory or file is
                // touched.
                if (!await BeforeUpdateAsync(project, cancellationToken)) return false;

                //limpa apenas os diretórios temporários
                if (!FilesController.CleanDirIntegraService(project.ProjectID, project.DirectoryPath))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao refazer os diretórios temporários");
                    return false;
                }

                // Both GRDESKTOP and SERVICENFSE use MoveFilesWithoutBackup here, while all other
                // types use ReplaceFiles.
                if (project.ProjectID.Equals(ClientProjectsTypes.GRDESKTOP.Id) 
                    || project.ProjectID.Equals(ClientProjectsTypes.SERVICENFSE.Id))
                {
                    if (!FilesController.MoveFilesWithoutBackup(project.ProjectID
                    , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                    , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                    {
                        LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao substituir arquivos");
                        return false;
                    }
                }
                else
                { 
                    if (!FilesController.ReplaceFiles(project.ProjectID
                        , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                        , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                    {
                        LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao substituir arquivos");
                        return false;
                    }
                }

                // The cancellation token reaches only the two async hooks; the file steps and
                // UpdateVersion run without it.
                if (!await AfterUpdateAsync(project, cancellationToken))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao substituir arquivos");
                    return false;
                }

                // Runs synchronously on the current continuation; it may throw from
                // GetInstalledVersion, which the catch logs and rethrows.
                if (!UpdateVersion(project))
                {
                    LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, $"Erro ao atualizar os dados no servidor remoto");
                    return false;
                }

                return true;
            }
            catch (Exception error)
            {
                LogsCyviRel.Write(LogLevels.Error, project.ProjectID, LogTypes.Error, error.Message);
                // Rethrowing faults the returned Task, so awaiting callers see the original
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Execução apos a atualização assincrona
        /// </summary>
        public virtual System.Threading.Tasks.Task<bool> AfterUpdateAsync(ClientProject project, System.Threading.CancellationToken cancellationToken = default)
        {
            // Default completes immediately with true.
            return System.Threading.Tasks.Task.FromResult(true);
        }
    }
}
