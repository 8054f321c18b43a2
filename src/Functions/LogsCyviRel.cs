/*
 * Writes log messages through one shared Serilog logger to the console and to a date-named text
 * file in a Logs folder beside the executable, and removes old log files. The public Write
 * overloads turn a LogTypesService or LogTypes value plus a prefix into a fixed Portuguese phrase.
 * They then hand it to one private Write, which builds the logger on first use, appends the
 * arguments and picks the Serilog level. Calling ConfigLog beforehand is optional, because the
 * first Write creates the logger when none exists.
 */
using Serilog;
using System;
using System.IO;

namespace PelsaRel.Functions
{
    /// <summary>
    /// Classe com funções de log de alterações realizadas pelo cyviRel
    /// </summary>
    public static class LogsCyviRel
    {
        /// <summary>
        /// BaseDirectory normally ends in a separator, so GetDirectoryName only drops it: a base of
        /// C:\App\ gives C:\App and a log folder of C:\App\Logs.
        /// </summary>
        private static readonly string LogPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + @"\Logs";

        /// <summary>
        /// Shared by every Write call and null until ConfigLog runs, which the private Write does
        /// lazily.
        /// </summary>
        private static Serilog.Core.Logger log = null;

        /// <summary>
        /// Add do arquivo de configuração do log
        /// </summary>
        public static void ConfigLog()
        {
            // The file name takes its yyyyMMdd date when this runs, so a logger built once keeps
            // that file name until ConfigLog is called again. The size limit 1073741824 is 1 GiB.
            // No minimum level is set, so Serilog's default of Information applies and Debug calls
            // produce no output.
            log = new LoggerConfiguration()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    path: string.Format("{0}\\{1:yyyyMMdd}.txt", LogPath, DateTime.Now),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824,
                    retainedFileCountLimit: 31
                )
                .CreateLogger();
        }

        #region Log de serviço

        /// <summary>
        /// Escreve uma frase no arquivo de log
        /// </summary>
        public static void Write(LogLevels logLevel, string prefix, LogTypesService type, string[] args = null)
        {
            Write(logLevel, prefix, GetLogText(prefix, type), args);
        }

        /// <summary>
        /// Escreve uma frase no arquivo de log
        /// </summary>
        public static void Write(LogLevels logLevel, string prefix, LogTypes type, string[] args = null)
        {
            Write(logLevel, prefix, GetLogText(prefix, type), args);
        }

        /// <summary>
        /// Single-argument overload: wraps arg in a one-element array, so it logs exactly as if
        /// passed through args.
        /// </summary>
        public static void Write(LogLevels logLevel, string prefix, LogTypesService type, string arg)
        {
            Write(logLevel, prefix, GetLogText(prefix, type), new string[] { arg });
        }

        public static void Write(LogLevels logLevel, string prefix, LogTypes type, string arg)
        {
            Write(logLevel, prefix, GetLogText(prefix, type), new string[] { arg });
        }

        /// <summary>
        /// Escreve uma frase no arquivo de log
        /// </summary>
        private static void Write(LogLevels logLevel, string prefix, string text, string[] args = null)
        {
            // Blank text is dropped silently, and this runs before the prefix check, so such a
            // call never throws.
            if (string.IsNullOrWhiteSpace(text))
                return;

            if (prefix == null)
                throw new ArgumentNullException(nameof(prefix));

            try
            {
                if (log == null)
                    ConfigLog();

                if (args == null)
                    args = new string[] { };

                // Arguments are joined with "; " after one space: text "Processo (X)" with args a
                // and b gives "Processo (X) a; b", and with no args the text ends in a trailing
                // space.
                var logText = text + " " + string.Join("; ", args);
                // A LogLevels value outside these four cases writes nothing.
                switch (logLevel)
                {
                    case LogLevels.Error:
                        log.Error(logText);
                        break;
                    case LogLevels.Information:
                        log.Information(logText);
                        break;
                    case LogLevels.Debug:
                        log.Debug(logText);
                        break;
                    case LogLevels.Warning:
                        log.Warning(logText);
                        break;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Retorna o texto correspondente ao tipo
        /// </summary>
        private static string GetLogText(string prefix, LogTypesService type)
        {
            string logText;
            switch (type)
            {
                case LogTypesService.Create:
                    logText = "Criado arquivo de log";
                    break;
                case LogTypesService.Start:
                    logText = "Serviço iniciado";
                    break;
                case LogTypesService.StartError:
                    logText = "Não foi possível iniciar o serviço";
                    break;
                case LogTypesService.Stop:
                    logText = "Serviço pausado";
                    break;
                case LogTypesService.ServiceStopped:
                    logText = "Identificado serviço parado";
                    break;
                case LogTypesService.Install:
                    logText = "Serviço Instalado automaticamente";
                    break;
                case LogTypesService.Connect:
                    logText = "Erro conexão com mongo";
                    break;
                case LogTypesService.NotFound:
                    logText = "Não encontrado";
                    break;
                case LogTypesService.StopError:
                    logText = "Não foi possível parar o serviço";
                    break;
                case LogTypesService.Config:
                    logText = "Não foi possível alterar as configurações do site";
                    break;
                // A value without its own phrase falls back to its enum name.
                default:
                    logText = type.ToString();
                    break;
            }

            // Service messages carry their own dd/MM/yyyy HH:mm:ss stamp before the phrase and
            // prefix, in addition to the timestamp the Serilog templates add.
            return $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} | {logText} ({prefix})";
        }

        /// <summary>
        /// Retorna o texto correspondente ao tipo
        /// </summary>
        private static string GetLogText(string prefix, LogTypes type)
        {
            string logText;
            switch (type)
            {
                case LogTypes.Information:
                    logText = "Processo";
                    break;
                case LogTypes.Outdated:
                    logText = "Produto Desatualizado";
                    break;
                case LogTypes.Error:
                    logText = "Um erro impediu a sequencia do processo:";
                    break;
                case LogTypes.VersionError:
                    logText = "Erro ao buscar ultima versão";
                    break;
                default:
                    logText = type.ToString();
                    break;
            }

            // No timestamp here, unlike the service variant: Outdated with prefix X yields
            // "Produto Desatualizado (X)".
            return logText + " (" + prefix + ")";
        }

        /// <summary>
        /// Deleta os logs com mais de 30dias
        /// </summary>
        public static void Delete()
        {
            // Directory.GetFiles throws DirectoryNotFoundException when the Logs folder does not
            // exist.
            string[] files = Directory.GetFiles(LogPath, "*.txt");

            foreach (string file in files)
            {
                FileInfo fi = new FileInfo(file);

                // Age is judged by file creation time against now minus 30 days, inclusive, not by
                // the date in the file name.
                if (fi.CreationTime <= DateTime.Now.AddDays(-30))
                    File.Delete(file);
            }
        }
        #endregion
    }
}
