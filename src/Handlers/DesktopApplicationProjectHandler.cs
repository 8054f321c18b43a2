/*
 * Specializes the client project handler for desktop applications by wrapping the base flows' file
 * steps with database work from AtualizacaoBancoDados against the controller's Server. The
 * installed version is read from the database instead of a version file. Most overrides cast the
 * incoming project to DesktopApplicationProject: the synchronous ones throw on another type, while
 * the async ones log the error and return false. Edit is implemented here as download, unzip,
 * move, database refresh, configuration test and save.
 */
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Functions;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PelsaRel.Handlers
{
    public class DesktopApplicationProjectHandler : ClientProjectHandler
    {

        /// <summary>
        /// Its own reference to the controller singleton, because the base field is private; both
        /// point to ApplicationController.Instancia.
        /// </summary>
        private readonly ApplicationController controller;
        /// <summary>
        /// One database helper per handler, shared by every override below.
        /// </summary>
        private readonly AtualizacaoBancoDados atualizacaoBancoDados;

        public DesktopApplicationProjectHandler() : base()
        {
            controller = ApplicationController.Instancia;
            atualizacaoBancoDados = new AtualizacaoBancoDados();
        }

        /// <summary>
        /// Retorna a versão do projeto instalada
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public override string GetInstalledVersion(ClientProject project)
        {
            // The cast sits outside the try, so a wrong project type throws, while any failure
            // reading from the database returns an empty string instead of the base behavior of
            // rethrowing.
            var desktopApplicationProject = (DesktopApplicationProject)project;

            try
            {
                return atualizacaoBancoDados.GetVersaoPrograma(controller.Server, desktopApplicationProject);
            }
            catch
            {
                return string.Empty;
            }
        }

        public override bool AfterInstall(ClientProject project)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            // The processing result is not inspected; this returns true unless ProcessaAtualizacao
            // throws, and then the exception reaches the calling flow.
            atualizacaoBancoDados.ProcessaAtualizacao(controller.Server, desktopApplicationProject);
            return true;
        }

        public override bool AfterUninstall(ClientProject project)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            atualizacaoBancoDados.DeletePrograma(controller.Server, desktopApplicationProject);
            // CurrentVersion is re-read after the program is deleted; a failed read stores an
            // empty string, since GetInstalledVersion catches it.
            desktopApplicationProject.SetCurrentVersion(GetInstalledVersion(desktopApplicationProject));
            return true;
        }

        public override bool AfterUpdate(ClientProject project)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            atualizacaoBancoDados.ProcessaAtualizacao(controller.Server, desktopApplicationProject);
            // Refreshes CurrentVersion from the database after processing; Update's UpdateVersion
            // then reads and pushes it again.
            desktopApplicationProject.SetCurrentVersion(GetInstalledVersion(desktopApplicationProject));
            return true;
        }

        public override Task<bool> AfterUpdateAsync(ClientProject project, System.Threading.CancellationToken cancellationToken = default)
        {
            // Runs on a pool thread; no token is passed to StartNew here, and any exception, the
            // cast included, is logged and turned into false.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var desktopApplicationProject = (DesktopApplicationProject)project;
                    atualizacaoBancoDados.ProcessaAtualizacao(controller.Server, desktopApplicationProject);
                    desktopApplicationProject.SetCurrentVersion(GetInstalledVersion(desktopApplicationProject));
                    return true;
                }
                catch (Exception ex)
                {
                    LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Error, $"AfterUpdateAsync {ex.Message}");
                    return false;
                }
            });
        }
        /// <summary>
        /// Edita as informações do projeto (baixa e substitui os arquivos do projeto)
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public override void Edit(ClientProject project, Action<bool, string> finishEvent, Action<string, int> progress = null)
        {
            // Follows Install's sequence but finishes with AfterEdit and SaveEditedProject, so it
            // updates the existing record instead of adding one.
            progress ??= new Action<string, int>((a, b) => { });
            this._progress = progress;

            progress.Invoke("Preparando para reinstalar", 0);
            // BeforeEdit delegates to BeforeInstall, creating the database and tables before the
            // download; its result is not checked.
            BeforeEdit(project);

            progress.Invoke("Iniciando Download", 10);
            Download(project.ProjectID, (downloadSuccess) =>
            {
                //verifica se o download foi concluido com sucesso
                if (downloadSuccess)
                {
                    progress.Invoke("Substituindo Arquivos", 70);
                    if (!FilesController.Unzip(project.ProjectID))
                    {
                        finishEvent(false, "Erro ao extrair arquivos");
                        return;
                    }

                    if (!FilesController.MoveFilesWithoutBackup(project.ProjectID
                        , project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())
                        , ClientProjectsTypes.GetIgnoredFilesToUpdate(project.ProjectID)))
                    {
                        finishEvent(false, "Erro ao substituir arquivos");
                        return;
                    }

                    progress.Invoke("Finalizando reinstalação", 80);
                    // Passes false for updateDatabase, which the override below does not read.
                    if (!AfterEdit(project, false))
                    {
                        finishEvent(false, "Erro ao finalizar reinstalação arquivos");
                        return;
                    }

                    // Status comes from testing the project's configuration against the
                    // controller's Server, so the saved record carries that test result.
                    project.Status = ProjectController.TestarConfiguracaoProjeto(project, controller.Server);
                    progress.Invoke("Salvando Informações na Nuvem", 90);
                    if (!SaveEditedProject(project))
                    {
                        finishEvent(false, "Erro ao salvar dados na nuvem");
                        return;
                    }

                    progress.Invoke("Edição de projeto concluída", 100);
                    finishEvent(true, "Sucesso");
                }
                else
                {
                    finishEvent(false, "Erro ao realizar o download");
                    return;
                }

            }, (p) =>
            {
                // Same mapping as Install: download percent p is shown as p/2 + 10, from 10 up to
                // 60.
                progress($"Baixando arquivos ({p}%)", (p / 2) + 10);
            });
        }

        /// <summary>
        /// Depois de editar as informações do projeto
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public override bool AfterEdit(ClientProject project, bool updateDatabase)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            atualizacaoBancoDados.ProcessaAtualizacao(controller.Server, desktopApplicationProject);
            // DeleteDatabaseAtualizador runs only after ProcessaAtualizacao has completed without
            // throwing.
            atualizacaoBancoDados.DeleteDatabaseAtualizador(controller.Server, desktopApplicationProject);
            return true;
        }

        public override bool BeforeInstall(ClientProject project)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            // The database is created before its tables; both results are ignored and the hook
            // reports true unless one throws.
            atualizacaoBancoDados.CreateDatabase(controller.Server, desktopApplicationProject);
            atualizacaoBancoDados.CreateTables(controller.Server, desktopApplicationProject);
            return true;
        }

        public override bool BeforeUpdate(ClientProject project)
        {
            var desktopApplicationProject = (DesktopApplicationProject)project;
            atualizacaoBancoDados.CreateDatabase(controller.Server, desktopApplicationProject);
            atualizacaoBancoDados.CreateTables(controller.Server, desktopApplicationProject);

            // Expands the %TEMP% prefix and creates the project directory when absent, so the
            // later file moves have a target; CreateDirectory also creates missing parents.
            if (!Directory.Exists(project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())))
            {
                Directory.CreateDirectory(project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath()));
            }

            return true; 
        }

        public override Task<bool> BeforeUpdateAsync(ClientProject project, System.Threading.CancellationToken cancellationToken = default)
        {
            // The token passed to StartNew only stops the work if it is already cancelled before
            // the task starts; exceptions are logged and returned as false.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var desktopApplicationProject = (DesktopApplicationProject)project;
                    atualizacaoBancoDados.CreateDatabase(controller.Server, desktopApplicationProject);
                    atualizacaoBancoDados.CreateTables(controller.Server, desktopApplicationProject);

                    if (!Directory.Exists(project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath())))
                    {
                        Directory.CreateDirectory(project.DirectoryPath.Replace(@"%TEMP%\", Path.GetTempPath()));
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    LogsCyviRel.Write(LogLevels.Information, project.ProjectID, LogTypes.Error, $"BeforeUpdateAsync {ex.Message}");
                    return false;
                }
            }, cancellationToken);
        }
        /// <summary>
        /// Edits prepare the database exactly as an install does.
        /// </summary>
        public override bool BeforeEdit(ClientProject project)
        {
            return BeforeInstall(project);
        }
        public override bool IsUpdated(ClientProject project)
        {
            // With this class's GetInstalledVersion, a failed database read passes an empty string
            // to ProjectIsUpdated instead of throwing.
            string installedVersion = GetInstalledVersion(project);
            return controller.ProjectIsUpdated(project.ProjectID, installedVersion);
        }

    }
}
