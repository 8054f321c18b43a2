/*
 * Manages the local folders that project packages pass through, and fetches those packages into
 * them. GetPath is the hub: it resolves the application's base folder and, for the backup,
 * download and update kinds, creates a subfolder on demand, so the other methods build their paths
 * from it. A Download method fetches a project's zip from the address the project handler gives.
 * Unzip extracts it into Downloads\<project>, and ReplaceFiles or MoveFilesWithoutBackup then copy
 * the extracted tree over an install folder. ReplaceFiles first copies the current install into
 * Backup so that RevertFiles can copy it back when a later step throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PelsaRel.Constantes;
using PelsaRel.Enums;
using PelsaRel.Functions;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;

namespace PelsaRel.Controllers
{
    public class FilesController
    {
        /// <summary>
        /// Returns a folder path that always ends in a backslash. For LOCAL, GetDirectoryName trims
        /// the base directory's trailing separator and one is added back. The other kinds append a
        /// fixed folder name and, when given, the project name. Example: base C:\App\, BACKUP and
        /// project Web give C:\App\Backup\Web\. For LOCAL the project name is ignored and nothing
        /// is created.
        /// </summary>
        public static string GetPath(PathTypes pathType = PathTypes.LOCAL, string projectName = null)
        {
            string localPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + @"\";
            const string separator = @"\";

            if (pathType == PathTypes.LOCAL)
                return localPath;

            string pathName = pathType switch
            {
                PathTypes.BACKUP => "Backup",
                PathTypes.DOWNLOAD => "Downloads",
                PathTypes.UPDATE => "Update",
                _ => throw new ArgumentOutOfRangeException(nameof(pathType), pathType, null)
            };

            localPath += pathName + separator + (projectName != null ? projectName + separator : "");

            // CreateDirectory also creates missing parents, so the first call for a project
            // creates both the kind folder and the project folder; the listing helpers below
            // depend on this.
            if (!Directory.Exists(localPath))
                Directory.CreateDirectory(localPath);

            return localPath;
        }

        /// <summary>
        /// Starts the transfer and returns at once. The caller's completion handler runs when the
        /// transfer ends, and the client is disposed afterwards, because handlers run in the order
        /// they were subscribed. Exceptions raised while starting, including any from the project
        /// type check, are logged and rethrown as a plain Exception that carries only the message.
        /// </summary>
        public static void Download(string projectName, AsyncCompletedEventHandler completedDownloadEvent, Action<int> progress = null)
        {
            try
            {
                // The result is discarded, so this call only runs whatever checks GetType performs
                // on the name before any transfer starts.
                ClientProjectsTypes.GetType(projectName);

                // The no-cache header asks intermediaries not to serve a stale copy of the
                // package.
                WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                // The null-conditional call lets callers leave out progress reporting.
                webClient.DownloadProgressChanged += (s, t) => progress?.Invoke(t.ProgressPercentage);
                webClient.DownloadFileCompleted += completedDownloadEvent;
                webClient.DownloadFileCompleted += (s, t) => webClient.Dispose();
                // The zip is saved as Downloads\<projectName>.zip, the same path
                // GetDowloadFilePath builds and Unzip reads.
                webClient.DownloadFileAsync(new Uri(ApplicationController.Instancia.ProjectHandler.GetFtpPath(projectName)), GetPath(PathTypes.DOWNLOAD) + projectName + ".zip");
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Blocking variant: DownloadFile returns only after the zip is fully written, and the
        /// using declaration disposes the client when the try block exits, whether or not it
        /// throws.
        /// </summary>
        public static void Download(string projectName)
        {
            try
            {
                ClientProjectsTypes.GetType(projectName);

                using WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                webClient.DownloadFile(new Uri(ApplicationController.Instancia.ProjectHandler.GetFtpPath(projectName)), GetPath(PathTypes.DOWNLOAD) + projectName + ".zip");
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Awaitable variant: a failed transfer surfaces at the await and reaches the catch below.
        /// The event-based overload does not do this; it reports failures only to its completion
        /// handler.
        /// </summary>
        public static async Task DownloadAsync(string projectName)
        {
            try
            {
                ClientProjectsTypes.GetType(projectName);

                WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                // The handler disposes the client through its sender and writes a completion log
                // entry.
                webClient.DownloadFileCompleted += (sender, eventArgs) =>
                {
                    (sender as WebClient).Dispose();
                    LogsCyviRel.Write(LogLevels.Information, projectName, LogTypes.Information, "Download " + projectName + " completo. WebClient DISPOSED");
                };

                string projectPath = ApplicationController.Instancia.ProjectHandler.GetFtpPath(projectName);
                await webClient.DownloadFileTaskAsync(new Uri(projectPath), GetDowloadFilePath(projectName));
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Shared by DownloadAsync and LimparArquivosDeAtualizacao, so both use the same zip
        /// location.
        /// </summary>
        private static string GetDowloadFilePath(string projectName) => GetPath(PathTypes.DOWNLOAD) + projectName + ".zip";

        /// <summary>
        /// Fetches the installer into the download subfolder of the fixed form project, under a
        /// fixed executable name. Unlike the project downloads, a failure while starting is not
        /// rethrown. It is logged and passed to the same completion handler with the exception set,
        /// so callers handle success and failure in one place.
        /// </summary>
        public static void DownloadForm(AsyncCompletedEventHandler completedDownloadEvent, Action<int> progress)
        {
            try
            {
                string projectName = "CyviRelForm";
                string projectPath = ApplicationController.Instancia.ProjectHandler.GetFtpPath(projectName);

                WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                webClient.DownloadProgressChanged += (s, t) => progress.Invoke(t.ProgressPercentage);
                webClient.DownloadFileCompleted += completedDownloadEvent;
                webClient.DownloadFileCompleted += (s, t) => webClient.Dispose();
                webClient.DownloadFileAsync(new Uri(projectPath), GetPath(PathTypes.DOWNLOAD, "CyviRelForm") + "CyviRelSetup.exe");
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, "CyviRelForm", LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                // The sender is null here, so handlers must not assume it is a WebClient.
                completedDownloadEvent?.Invoke(null, new AsyncCompletedEventArgs(e, false, null));
            }
        }
        /// <summary>
        /// Saves the certificate as Downloads\certificados\&lt;nomeCertificado&gt;, replacing any
        /// earlier file. The remote address comes from the project handler for nomeProjeto, not
        /// from the certificate name.
        /// </summary>
        public static void DownloadCertificate(string nomeProjeto, string nomeCertificado)
        {
            try
            {
                string projectPath = ApplicationController.Instancia.ProjectHandler.GetFtpPath(nomeProjeto);
                using WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                webClient.DownloadFile(new Uri(projectPath), GetPath(PathTypes.DOWNLOAD, "certificados") + nomeCertificado);
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, "CERTIFICATE SSL", LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Awaitable form of DownloadCertificate with the same destination and error handling; the
        /// completion handler disposes the client and writes a log entry.
        /// </summary>
        public static async Task DownloadCertificateAsync(string nomeProjeto, string nomeCertificado)
        {
            try
            {
                string projectPath = ApplicationController.Instancia.ProjectHandler.GetFtpPath(nomeProjeto);                

                WebClient webClient = new WebClient
                {
                    Headers =
                    {
                        { "Cache-Control", "no-cache" }
                    }
                };
                webClient.DownloadFileCompleted += (sender, eventArgs) =>
                {
                    (sender as WebClient).Dispose();
                    LogsCyviRel.Write(LogLevels.Information, "CertificadoSSL", LogTypes.Information, "Download CertificadoSSL completo. WebClient DISPOSED");
                };

                await webClient.DownloadFileTaskAsync(new Uri(projectPath), GetPath(PathTypes.DOWNLOAD, "certificados") + nomeCertificado);
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, "CERTIFICATE SSL", LogTypes.Error, $"DOWNLOAD ERROR: {e.Message}");
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Clears the previous extraction folder first, because ExtractToDirectory throws when a
        /// target file already exists. Errors are logged and reported as false rather than thrown.
        /// </summary>
        public static bool Unzip(string projectName)
        {
            try
            {
                Clean(PathTypes.DOWNLOAD, projectName);
                ZipFile.ExtractToDirectory(GetPath(PathTypes.DOWNLOAD) + @"\" + projectName + ".zip", GetPath(PathTypes.DOWNLOAD) + projectName);
                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"UNZIP ERROR: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Despite the Task return type, the extraction runs synchronously on the calling thread
        /// and the result is wrapped in a completed task. It skips the cleanup that Unzip does, so
        /// it returns false when the target already holds files with the same names.
        /// </summary>
        public static Task<bool> UnzipAsync(string projectName)
        {
            try
            {
                ZipFile.ExtractToDirectory(GetPath(PathTypes.DOWNLOAD) + @"\" + projectName + ".zip", GetPath(PathTypes.DOWNLOAD) + projectName);
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"UnzipAsync: {e.Message}");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Installs the extracted package from Downloads\&lt;projectName&gt; into destPath. The
        /// current destPath is first copied into Backup\&lt;last segment of destPath&gt;. Top-level
        /// files and subfolders are then copied over, honouring ignoredFiles, and on success the
        /// backup is removed. Any exception is logged, the backup is restored through RevertFiles,
        /// and the method returns false. ignoredFiles entries match top-level files by bare name
        /// and folders by backslash-prefixed relative path.
        /// </summary>
        public static bool ReplaceFiles(string projectName, string destPath, List<string> ignoredFiles)
        {
            try
            {
                if (ignoredFiles == null)
                    ignoredFiles = new List<string>();

                // Without a backup there is nothing to revert to, so the install is not attempted.
                if (!BackupFiles(projectName, destPath))
                    return false;
                string[] files = GetFilesPath(PathTypes.DOWNLOAD, projectName);

                if (!Directory.Exists(destPath))
                    Directory.CreateDirectory(destPath);

                string[] dirs = GetDirectoriesPath(PathTypes.DOWNLOAD, projectName);

                foreach (string file in files)
                {
                    string filename = Path.GetFileName(file);
                    
                    //caso o arquivo não esteja na lista de ignorados, remove na nova aplicação e substitui pelo novo
                    if (!ignoredFiles.Contains(filename))
                        File.Copy(GetPath(PathTypes.DOWNLOAD, projectName) + @"\" + filename, destPath + @"\" + filename, overwrite: true);
                }

                foreach (string dir in dirs)
                {
                    string dirName = Path.GetFileName(dir);

                    //Pula a pasta se ela estiver na lista de ignorados
                    if (ignoredFiles.Any(igf => igf == @"\" + dirName))
                        continue;

                    //Verifica se existe qualquer coisa da pasta atual nos ignorados
                    if (ignoredFiles.Any(igf => igf.Contains(@"\" + dirName + @"\")))
                    {
                        //Se houver qualquer arquivo nos ignorados da pasta atual, apaga a correspondente da nova aplicação
                        ignoredFiles.Where(igf => igf.Contains(@"\" + dirName + @"\")).ToList().ForEach(i =>
                        {
                            // Only the last segment of the ignored entry is used. For example,
                            // \Config\app.json deletes Downloads\<project>\Config\app.json before
                            // the copy, so the installed copy of that file stays as it is.
                            string path = GetPath(PathTypes.DOWNLOAD, projectName) + @"\" + dirName + @"\" + i.Substring(i.LastIndexOf(@"\", StringComparison.Ordinal) + 1);

                            if (File.Exists(path))
                                File.Delete(path);
                        });
                    }

                    // MoveDirectory copies recursively and overwrites. It removes neither the
                    // source nor files already at the destination.
                    MoveDirectory(GetPath(PathTypes.DOWNLOAD, projectName) + @"\" + dirName, destPath + @"\" + dirName);
                }

                // Removes the backup that BackupFiles filled. GetPath recreates the folder just
                // before the delete if it is missing, so this call does not throw on a first
                // install.
                Directory.Delete(GetPath(PathTypes.BACKUP, destPath.Substring(destPath.LastIndexOf(@"\", StringComparison.Ordinal) + 1)), true);
                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, e.Message);
                // The restore result is not checked; the caller gets false either way.
                RevertFiles(projectName, destPath);
                return false;
            }
        }

        /// <summary>
        /// Installs into the application's own base folder.
        /// </summary>
        public static bool ReplaceFiles(string projectName, List<string> ignoredFiles = null)
        {
            return ReplaceFiles(projectName, GetPath(), ignoredFiles);
        }

        /// <summary>
        /// Replaces the contents of destPath with the extracted package without keeping a copy.
        /// Every top-level file in destPath is deleted, and so is every subfolder, except, for the
        /// two portal project ids, those matched by ignoredFiles. All extracted files and folders
        /// are then copied in, and ignoredFiles does not filter that copy. A failure is logged and
        /// returns false, and destPath may be left partly emptied.
        /// </summary>
        public static bool MoveFilesWithoutBackup(string projectName, string destPath, List<string> ignoredFiles = null)
        {
            try
            {
                if (ignoredFiles == null)
                    ignoredFiles = new List<string>();
                DirectoryInfo directory = new DirectoryInfo(destPath);
                if (!directory.Exists)
                    Directory.CreateDirectory(destPath);

                foreach (FileInfo file in directory.GetFiles())
                    file.Delete();

                // A folder is kept when an entry equals its name or contains \<name>; for example
                // \Uploads\a.txt keeps Uploads.
                foreach (DirectoryInfo dir in directory.GetDirectories())
                {
                    //delete apenas os sub diretorios que não estiverem nos ignorados
                    if ((projectName == ClientProjectsTypes.PORTAL.Id || projectName == ClientProjectsTypes.PORTAL_NEW.Id) && ignoredFiles.Any(x => x.Contains(@"\" + Path.GetFileName(dir.Name)) || x.Equals(Path.GetFileName(dir.Name))))
                        continue;

                    dir.Delete(true);
                }

                string[] files = GetFilesPath(PathTypes.DOWNLOAD, projectName);
                string[] dirs = GetDirectoriesPath(PathTypes.DOWNLOAD, projectName);

                for (int i = 0; i < files.Length; i++)
                {
                    string filename = Path.GetFileName(files[i]);
                    File.Copy(GetPath(PathTypes.DOWNLOAD, projectName) + @"\" + filename, destPath + @"\" + filename, overwrite: true);
                }

                for (int i = 0; i < dirs.Length; i++)
                {
                    string dirName = Path.GetFileName(dirs[i]);
                    MoveDirectory(GetPath(PathTypes.DOWNLOAD, projectName) + @"\" + dirName, destPath + @"\" + dirName);
                }

                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, "MOVER ARQUIVOS: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gzip-compresses the whole source stream into a new MemoryStream, so the source must be
        /// seekable. It is rewound first so that earlier reads do not shorten the output. leaveOpen
        /// keeps the memory stream usable after the GZipStream is disposed, which writes the final
        /// compressed block. The position is then reset so the caller reads from the start. The
        /// caller owns the returned stream.
        /// </summary>
        public static MemoryStream ZipToStream(Stream stream)
        {
            MemoryStream outStream = new MemoryStream();

            using (GZipStream zipStream = new GZipStream(outStream, CompressionMode.Compress, leaveOpen: true))
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(zipStream);
            }

            outStream.Position = 0;

            return outStream;
        }

        /// <summary>
        /// Copies the install folder into Backup\&lt;folder name&gt;, clearing any earlier backup
        /// of that name first, so the backup matches the folder as it is now. The install folder
        /// itself is left intact. A failure is logged and returns false.
        /// </summary>
        private static bool BackupFiles(string projectName, string path)
        {
            try
            {
                // Example: C:\Sites\Portal gives Portal.
                var folderName = path.Substring(path.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
                Clean(PathTypes.BACKUP, folderName);
                GetFilesPath(PathTypes.DOWNLOAD, projectName);
                GetDirectoriesPath(PathTypes.DOWNLOAD, projectName);
                // A folder not installed yet has nothing to back up.
                if (Directory.Exists(path))
                    MoveDirectory(path, GetPath(PathTypes.BACKUP, folderName));

                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"UNZIP ERROR: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the BackupFiles copy back over path. Each backed-up top-level file replaces the
        /// installed one. Each backed-up folder replaces its installed counterpart, which is
        /// deleted first, so files the failed update added inside those folders are removed.
        /// Top-level entries not present in the backup stay as they are.
        /// </summary>
        private static bool RevertFiles(string projectName, string path)
        {
            try
            {
                var folderName = path.Substring(path.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
                string[] files = GetFilesPath(PathTypes.BACKUP, folderName);
                string[] dirs = GetDirectoriesPath(PathTypes.BACKUP, folderName);

                for (int i = 0; i < files.Length; i++)
                {
                    string filename = Path.GetFileName(files[i]);
                    File.Delete(path + @"\" + filename);
                    // GetPath ends with a separator, so the file name is appended directly.
                    File.Copy(GetPath(PathTypes.BACKUP, folderName) + filename, path + @"\" + filename, overwrite: true);
                }

                for (int i = 0; i < dirs.Length; i++)
                {
                    string dirName = Path.GetFileName(dirs[i]);
                    // Directory.Delete throws when the folder is missing; the catch turns that
                    // into false and the restore stops.
                    Directory.Delete(path + @"\" + dirName, true);
                    MoveDirectory(GetPath(PathTypes.BACKUP, folderName) + @"\" + dirName, path + @"\" + dirName);
                }

                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, "Reverter Arquivos: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the project's whole install folder; a missing folder is not an error.
        /// </summary>
        public static void DeleteProject(ClientProject project)
        {
            var path = Path.GetFullPath(project.DirectoryPath);
            if(Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// Removes top-level files whose names are not in ignoredFiles, and subfolders not matched
        /// by an entry that equals the folder name or contains \&lt;folder name&gt;. Kept
        /// subfolders are kept whole. Unlike the other overload, this one throws when the folder
        /// does not exist.
        /// </summary>
        public static void DeleteProject(ClientProject project, IEnumerable<string> ignoredFiles)
        {
            //Delete apenas os arquivos que não estão nos ignores
            var files = Directory.GetFiles(project.DirectoryPath);
            for (int i = 0; i < files.Length; i++)
            {
                var arquivo = files[i];
                if (!ignoredFiles.Any(x => x.Equals(Path.GetFileName(arquivo)) || x.Equals(Path.GetFileName(arquivo)))) 
                    File.Delete(arquivo);
            }

            var directories = Directory.GetDirectories(project.DirectoryPath);
            for (int i = 0; i < directories.Length; i++)
            {
                var directory = directories[i];
                if (!ignoredFiles.Any(x => x.Contains(@"\" + Path.GetFileName(directory)) || x.Equals(Path.GetFileName(directory))))
                    Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Counts only top-level files, so a folder that holds only subfolders gives false; a
        /// missing folder throws.
        /// </summary>
        public static bool ContainsFiles(string path)
        {
            return Directory.GetFiles(path).Length > 0;
        }

        /// <summary>
        /// Both helpers list only the top level. For the non-LOCAL kinds, GetPath creates the
        /// folder first, so a missing folder gives an empty array instead of an exception.
        /// </summary>
        private static string[] GetFilesPath(PathTypes pathType, string projectName = null)
        {
            return Directory.GetFiles(GetPath(pathType, projectName));
        }
        private static string[] GetDirectoriesPath(PathTypes pathType, string projectName = null)
        {
            return Directory.GetDirectories(GetPath(pathType, projectName));
        }

        /// <summary>
        /// Recursively deletes the project's folder of the given kind, or the whole kind folder
        /// when projectName is null. LOCAL is refused, so the application folder itself is never
        /// deleted.
        /// </summary>
        public static void Clean(PathTypes pathType, string projectName)
        {
            string path = GetPath(pathType, projectName) ?? "";

            if (pathType != PathTypes.LOCAL && Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// Deletes Downloads\&lt;projectName&gt;.zip if it is present and leaves the extracted
        /// folder in place.
        /// </summary>
        public static void LimparArquivosDeAtualizacao(PathTypes pathType, string projectName)
        {
            var path = GetDowloadFilePath(projectName);

            if (File.Exists(path))
                File.Delete(path);
        }
        /// <summary>
        /// Recursively copies origin into dest, creating folders as needed and overwriting files
        /// with the same name. Despite the name, origin is left untouched, and files already in
        /// dest that are not in origin stay. Errors are logged against the folder being copied and
        /// rethrown, so ReplaceFiles can start its rollback.
        /// </summary>
        private static void MoveDirectory(string origin, string dest)
        {
            try
            {
                string[] files = Directory.GetFiles(origin);
                string[] dirs = Directory.GetDirectories(origin);

                if (!Directory.Exists(dest))
                    Directory.CreateDirectory(dest);

                for (int i = 0; i < files.Length; i++)
                {
                    string filename = Path.GetFileName(files[i]);
                    File.Copy(origin + @"\" + filename, dest + @"\" + filename, overwrite: true);
                }

                for (int i = 0; i < dirs.Length; i++)
                {
                    string dirName = Path.GetFileName(dirs[i]);
                    MoveDirectory(origin + @"\" + dirName, dest + @"\" + dirName);
                }
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, origin, LogTypes.Error, $"Move Directory: {e.Message}");
                throw;
            }
        }
        /// <summary>
        /// Acts only for the two listed project ids, compared case-insensitively; any other id
        /// returns true with nothing changed. For those two ids, each listed folder under basePath
        /// is deleted with its contents and recreated empty, while the rest of basePath is kept.
        /// </summary>
        public static bool CleanDirIntegraService(string projectId, string basePath)
        {
            try
            {
                if (!projectId.ToLower().Equals("integraservicewebapi") && !projectId.ToLower().Equals("integraserviceatualizador"))
                    return true;

                new List<string>{ "AceiteDigital", "Areas", "bin", "Content", "PesquisaSatisfacao", "Service References", "Views", "TempFiles", "TempRelatorios"}.ForEach(dir =>
                { 
                    if(Directory.Exists(basePath + @"\" + dir))
                        Directory.Delete(basePath + @"\" + dir, true);
                    Directory.CreateDirectory(basePath + @"\" + dir);
                });

                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Information, projectId, LogTypes.Error, "CleanDirIntegraService " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Treats the archive as current only if it exists and was created on today's local
        /// calendar date. Building the path through GetPath also creates
        /// Downloads\&lt;projectName&gt;\ if it is missing.
        /// </summary>
        public static bool IsDownloadedAndAtualized(string projectName)
        {
            if (!File.Exists(GetPath(PathTypes.DOWNLOAD, projectName) + ".zip"))
                return false;

            // Example: an archive created at 23:50 yesterday and checked at 00:10 today has a
            // different date, so the result is false although only twenty minutes have passed.
            DateTime criacao = File.GetCreationTime(GetPath(PathTypes.DOWNLOAD, projectName) + ".zip");

            //Verifica se a data e menor doq a data atual no dia (para reconhecer downloads velhos)
            if (criacao.Date < DateTime.Now.Date)
                return false;

            return true;
        }
        /// <summary>
        /// Applies the same same-day rule to the extracted folder Downloads\&lt;projectName&gt;;
        /// this path is not created as a side effect.
        /// </summary>
        public static bool IsExtractedAndAtualized(string projectName)
        {
            if (!Directory.Exists(GetPath(PathTypes.DOWNLOAD) + projectName))
                return false;

            DateTime criacao = Directory.GetCreationTime(GetPath(PathTypes.DOWNLOAD) + projectName);

            //Verifica se a data e menor doq a data atual no dia (para reconhecer extracações velhos)
            if (criacao.Date < DateTime.Now.Date)
                return false;

            return true;
        }
        /// <summary>
        /// Deletes leftovers of a previous download; a failed delete is logged and returns false.
        /// </summary>
        public static bool ClearOldDownloadFiles(string projectName) {
            try
            {
                string caminhoOrigem = GetPath(PathTypes.DOWNLOAD, projectName);
                if (File.Exists(caminhoOrigem))
                    File.Delete(caminhoOrigem);
                
                if (File.Exists(caminhoOrigem + ".zip"))
                    File.Delete(caminhoOrigem + ".zip");

                return true;
            }
            catch (Exception e)
            {
                LogsCyviRel.Write(LogLevels.Error, projectName, LogTypes.Error, $"Limpar downloads: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves one file between folders under the same name; File.Move throws if the target
        /// already exists.
        /// </summary>
        public static void MoveBackup(string backupDirectory, string tempDirectory, string backupName) => File.Move(backupDirectory + "\\" + backupName, tempDirectory + "\\" + backupName);
              
        /// <summary>
        /// Replaces any archive at destinationDirectory with a new zip that holds the single file
        /// under its bare name, then deletes the original. The file survives only inside the
        /// archive. The archive is disposed, and so finalised, before the delete, and the original
        /// is kept if archiving throws.
        /// </summary>
        public static void CompressFile(string fileDirectory, string destinationDirectory)
        {
            if (File.Exists(destinationDirectory))
                File.Delete(destinationDirectory);

            using (var archive = ZipFile.Open(destinationDirectory, ZipArchiveMode.Create))
            {
                // Splitting on both separators gives the bare name, so C:\logs\app.log becomes the
                // entry app.log.
                archive.CreateEntryFromFile(fileDirectory, fileDirectory.Split('\\', '/').LastOrDefault(), CompressionLevel.Fastest);
            }
            File.Delete(fileDirectory);
        }
    }
}
