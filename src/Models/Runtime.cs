/*
 * Describes downloadable runtime installers and installs them. Each Runtime subclass supplies a
 * registry path, a file name and a download address, and IsInstalled checks that the key exists
 * under HKEY_LOCAL_MACHINE. RuntimeManager.DownloadAndInstall saves the file into the
 * "DotNetHosting" download folder and runs it with /quiet, blocking until the installer exits.
 */
using PelsaRel.Controllers;
using PelsaRel.Enums;
using Microsoft.Win32;
using Serilog;
using System;
using System.Net;
using System.Threading;

namespace PelsaRel.Models
{
    public abstract class Runtime
    {
        public bool IsInstalled => IsInstalledVersion(); // esse aqui é equivalente a "get { return IsInstalledVersion(); }"
        public string RegistryPath { get; protected set; }
        public string FileName { get; protected set; }
        public string DownloadUrl { get; protected set; }
        public string DownloadPath => $"{FilesController.GetPath(PathTypes.DOWNLOAD, "DotNetHosting")}\\{FileName}"; // getter sem setter pq n precisa resetar o path ne

        /// <summary>
        /// Virtual, so a subclass can override the check; the using declaration closes the opened
        /// key.
        /// </summary>
        public virtual bool IsInstalledVersion()
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath);
            return key != null;
        }
    }

    public static class RuntimeManager
    {
        public static void DownloadAndInstall(Runtime hostingBundle)
        {
            Download(hostingBundle.DownloadUrl, hostingBundle.DownloadPath);
            Install(hostingBundle.DownloadPath);
        }

        private static void Download(string downloadAdress, string destinationPath)
        {
            using var webclient = new WebClient { Headers = { ["Cache-Control"] = "no-cache" } };
            webclient.DownloadFileCompleted += (sender, eventArgs) => (sender as WebClient).Dispose();

            webclient.DownloadFile(new Uri(downloadAdress), destinationPath);
        }

        private static void Install(string fileName)
        {
            using var installProcess = new System.Diagnostics.Process();
            installProcess.StartInfo.FileName = fileName;
            installProcess.StartInfo.Arguments = "/quiet";
            installProcess.Start();

            // Polls once a second until the installer process has exited, which makes
            // DownloadAndInstall synchronous.
            while (!installProcess.HasExited)
                Thread.Sleep(1000);
        }
    }
}
