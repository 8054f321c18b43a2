/*
 * Decides whether an installed project is usable by dispatching on the type that
 * ClientProjectsTypes resolves from the project id. Each check casts the project to the subclass
 * its type implies, so a mismatched project throws InvalidCastException. Unlisted types count as
 * unusable.
 */
using System;
using System.IO;
using PelsaRel.Constantes;
using PelsaRel.Enums;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;

namespace PelsaRel.Controllers
{
    public static class ProjectController
    {
        public static bool TestarConfiguracaoProjeto(ClientProject project, Server server)
        {
            ClientProjectsTypes projectType = ClientProjectsTypes.GetType(project.ProjectID);

            return projectType.Type switch
            {
                ProjectTypes.API => TesteAPI(project),
                ProjectTypes.DESKTOP_APPLICATION => TesteDesktopApplication(project, server),
                ProjectTypes.SETUPEXE => TesteSetupExe(project),
                ProjectTypes.INTEGRA_CHILD => TesteIntegraChild(project),
                _ => false
            };
        }

        /// <summary>
        /// Usable when AppCmd reports the site, the folder exists, and the project's database is
        /// found in the server list with a true status; a database that is not found gives false.
        /// </summary>
        private static bool TesteAPI(ClientProject project)
        {
            var projetoAPI = (APIClientProject) project;
            var dataBase = ApplicationController.Instancia.Server.DataBases.Find(x => x.Id == project.DataBase);

            return AppCmd.SiteExists(projetoAPI.SiteName) && Directory.Exists(projetoAPI.DirectoryPath) && (dataBase?.Status ?? false);
        }

        /// <summary>
        /// Delegates to AtualizacaoBancoDados using the server passed in, not the application's own
        /// server.
        /// </summary>
        private static bool TesteDesktopApplication(ClientProject project, Server server)
        {
            var desktopApplicationProject = (DesktopApplicationProject) project;
            var atualizacaoBancoDados = new Functions.AtualizacaoBancoDados();
            return atualizacaoBancoDados.ProgramaIsAvaiable(server, desktopApplicationProject);
        }

        /// <summary>
        /// Needs at least one .exe at the top level of the folder, plus a found database with a
        /// true status.
        /// </summary>
        private static bool TesteSetupExe(ClientProject project)
        {
            var setupExeProject = (SetupExeProject)project;
            var dataBase = ApplicationController.Instancia.Server.DataBases.Find(x => x.Id == project.DataBase);
            return Directory.Exists(setupExeProject.DirectoryPath) && Directory.GetFiles(setupExeProject.DirectoryPath, "*.exe").Length > 0 && (dataBase?.Status ?? false);
        }

        /// <summary>
        /// Needs only a folder with top-level files; a folder that holds only subfolders gives
        /// false.
        /// </summary>
        private static bool TesteIntegraChild(ClientProject project)
        {
            var integraChildProject = (IntegraChildProject)project;
            return Directory.Exists(integraChildProject.DirectoryPath) && Directory.GetFiles(integraChildProject.DirectoryPath).Length > 0;
        }
    }
}
