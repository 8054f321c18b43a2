/*
 * Reads a project's version or FTP path from the API client and updates service-type projects. The
 * update downloads, unzips and replaces the files. A SERVICE is then reinstalled, while a
 * SERVICEUPDATER restarts the guardian service and then stops the main service. All of the update
 * work runs inside the download completion callback.
 */
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Functions;
using PelsaRel.Models;
using System;
using System.Linq;

namespace PelsaRel.Handlers
{
    public class ProjectHandler
    {
        /// <summary>
        /// Four-part version constant, unlike the three-part "0.0.0" fallback in
        /// ClientProjectHandler.
        /// </summary>
        public const string emptyVersion = "0.0.0.0";

        /// <summary>
        /// retorna a última versão do projeto da base de dados do CyviRel.
        /// </summary>
        /// <param name="projectName"></param>
        /// <returns>versão do projeto</returns>
        public string GetLastVersion(string projectName)
        {
            // Queries one name and takes the first result; no result throws instead of returning
            // null.
            var apiCommandOutput = ApiController.Instance.ApiClient.Projects(new[] { projectName }).FirstOrDefault();

            if (apiCommandOutput == null){

                throw new Exception("O projeto não foi encontrado.");
            }

            return apiCommandOutput.Version;
        }

        public void Update(string projectName, ProjectTypes projectType)
        {
            // Only SERVICE and SERVICEUPDATER do anything; other types return at once.
            switch (projectType)
            {
                case ProjectTypes.SERVICE:
                case ProjectTypes.SERVICEUPDATER: 
                    AtualizaServiceUpdater(projectName, projectType);
                    break;
                default: break;
            }
        }

        public void AtualizaServiceUpdater(string projectName, ProjectTypes projectType)
        {
            // Returns once the download starts; every later step runs in this completion callback.
            FilesController.Download(projectName, (x, y) =>
            {
                LogsCyviRel.Write(LogLevels.Information, "DOWNLOAD", LogTypes.Information, "Download Concluído");

                // Stops with no changes when the download reported an error or extraction fails.
                if (y.Error != null || !FilesController.Unzip(projectName))
                    return;
                if (projectType == ProjectTypes.SERVICE)
                {
                    // A SERVICE is stopped and uninstalled before its files are replaced, then
                    // reinstalled at the end.
                    ServicesController.Stop(projectName);
                    ServicesController.Uninstall(projectName);
                }

                FilesController.ReplaceFiles(projectName);

                LogsCyviRel.Write(LogLevels.Information, "UPDATE", LogTypes.Information, "UPDATE FINISH");

                if (projectType == ProjectTypes.SERVICEUPDATER)
                {
                    // Guardian is restarted if running and started otherwise, so it ends on the
                    // new files.
                    if (ServicesController.ServiceIsRunning(ServiceNames.CYVIREL_GUARDIAN))
                    {
                        ServicesController.Stop(ServiceNames.CYVIREL_GUARDIAN);
                        ServicesController.Start(ServiceNames.CYVIREL_GUARDIAN);
                    }
                    else
                    {
                        ServicesController.Start(ServiceNames.CYVIREL_GUARDIAN);
                    }

                    bool guardianRunning = false;
                    // Polls until the guardian reports running before the main service is stopped.
                    while (!guardianRunning)
                    {
                        guardianRunning = ServicesController.ServiceIsRunning(ServiceNames.CYVIREL_GUARDIAN);
                    }

                    ServicesController.Stop(ServiceNames.CYVIREL_SERVICE);
                    return;
                }

                if (projectType == ProjectTypes.SERVICE)
                {
                    ServicesController.Install(projectName);
                }
            });
        }

        public string GetFtpPath(string projectName)
        {
            // Same lookup as GetLastVersion, returning the FTP path instead of the version.
            var apiCommandOutput = ApiController.Instance.ApiClient.Projects(new[] { projectName }).FirstOrDefault();

            if (apiCommandOutput == null)
            {
                throw new Exception("O projeto não foi encontrado.");
            }

            return apiCommandOutput.FtpPath;
        }
    }
}
