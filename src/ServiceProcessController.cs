/*
 * Runs a Windows service's background work on System.Timers timers, each of which disables itself
 * while its handler runs and is re-enabled in finally. The constructor picks the service to watch
 * and runs the first install and update checks. It then starts the timers: a guardian check after
 * 10 seconds and then every 150 seconds, updates every 15 minutes, and backup, upload and status
 * checks every minute. Only the updater instance does work in the update, backup, upload and
 * status handlers. Backups go from CreateBackupTask into the backupTask queue and are run one at a
 * time by ExecuteBackupTaskAsync; the upload timer then sends the .inside files it finds in each
 * TempDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using PelsaRel.ApiClient.Commands;
using PelsaRel.Constantes;
using PelsaRel.Controllers;
using PelsaRel.Enums;
using PelsaRel.Functions;
using PelsaRel.Models;
using PelsaRel.Models.ClientProjects;

namespace PelsaRel
{
    /// <summary>
    /// Runs inside both services. Each one restarts the other. Only the one built as
    /// CyviRelService (updater) runs updates, backups, uploads and status reports.
    /// </summary>
    public class ServiceProcessController
    {
        private readonly int timerInterval = 15 * 60000;
        private readonly Timer observerUpdate;
        private readonly Timer guardianService;
        private readonly Timer observerBackup;
        private readonly Timer observerUpload;
        private readonly Timer observerPrjDbValidation;
        private readonly ApplicationController controller;
        private readonly string serviceToGuardian;
        /// <summary>
        /// Backups that have been built but not yet started. ExecuteBackupTaskAsync runs and
        /// removes the head of the list, and BackupName allows one entry per database and schedule.
        /// </summary>
        private List<BackupData> backupTask = new List<BackupData>();
        /// <summary>
        /// Names of backups finished today, in the form "dbId-BackupTime". The list is cleared when
        /// the weekday changes so each schedule can run again on its next day.
        /// </summary>
        private List<string> LastBackupToday = new List<string>();
        /// <summary>
        /// True while ExecuteBackupTaskAsync is draining the queue, so the minute timer does not
        /// start a second runner.
        /// </summary>
        private bool backup = false;
        private DayOfWeek lastDayBkp = DayOfWeek.Sunday;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first status tick finds more than 60 minutes elapsed
        /// and reports at once.
        /// </summary>
        private DateTime lastProjDBValidation;

        private readonly bool updater;
        /// <summary>
        /// Both bounds sit on day one of the default DateTime, so only the time of day counts: the
        /// update window runs from 02:00 to 04:30 inclusive.
        /// </summary>
        private static readonly DateTime hourStartUpdate = new DateTime().AddHours(2).AddMinutes(00);
        private static readonly DateTime hourFinishUpdate = new DateTime().AddHours(4).AddMinutes(30);

        public ServiceProcessController(string service)
        {
            controller = ApplicationController.Instancia;
            // Each service watches the other: CyviRelService guards CyviRelGuardian and every
            // other name guards CyviRelService.
            serviceToGuardian = service == ServiceNames.CYVIREL_SERVICE ? ServiceNames.CYVIREL_GUARDIAN : ServiceNames.CYVIREL_SERVICE;
            updater = service == ServiceNames.CYVIREL_SERVICE;

            // The install and update checks run once before any timer exists. The guardian check
            // is fired after 10 seconds rather than waiting for its first 150-second tick.
            controller.InstallNewServices();
            UpdateDLL();
            UpdateService();

            observerUpdate = ObserverUpdate();
            observerBackup = ObserverBackup();
            observerUpload = ObserverUpload();
            observerPrjDbValidation = ObserverProjDbValidation();
            guardianService = GuardianService();

            Task.Delay(10000).ContinueWith(t => ObserverGuardianEvent(null, null));
        }

        private bool IsHourToUpdate()
        {
            if (updater)
            {
                controller.UpdateLastCheck();

                // The current hour and minute are rebuilt on the same base day as the bounds, so
                // 04:30 is inside the window and 04:31 is not.
                var now = new DateTime().AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
                LogsCyviRel.Write(LogLevels.Warning, nameof(IsHourToUpdate), 
                    LogTypes.Information, $"{now.ToString("dd/MM/yyyy HH:mm")} - ({hourStartUpdate.ToString("dd/MM/yyyy HH:mm")}|{hourFinishUpdate.ToString("dd/MM/yyyy HH:mm")}) {(now >= hourStartUpdate && now <= hourFinishUpdate)}");

                return now >= hourStartUpdate && now <= hourFinishUpdate;
            }
            return false;
        }

        private bool IsHourToBackup(BackupSchedule schedule)
        {
            if (IsDayToBackup(schedule))
            {
                lastDayBkp = schedule.BackupDay;
                // Both sides are compared in Unix seconds on a fixed base day, so
                // schedule.BackupTime must be on that same scale. The window runs from BackupTime
                // to one hour after GetBackupTime(), inclusive: for a 22:00 schedule, ticks from
                // 22:00 through 23:00 pass. The one-minute timer therefore sees many passing ticks
                // and relies on the queue and LastBackupToday to queue each backup once.
                var now = new DateTime(2023, 01, 01).AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
                var nowValue = DateTimeOffset.Parse(now.ToString()).ToUnixTimeSeconds();

                var initialAutomaticBackup = schedule.BackupTime;

                now = schedule.GetBackupTime();
                var finalAutomaticBackup = DateTimeOffset.Parse($"{now.AddMinutes(60)}").ToUnixTimeSeconds();

                return nowValue >= initialAutomaticBackup && nowValue <= finalAutomaticBackup;
            }
            return false;
        }

        private bool IsDayToBackup(BackupSchedule value) => value.BackupDay.Equals(DateTime.Today.DayOfWeek);

        private Timer ObserverUpdate()
        {
            Timer timer = new Timer(timerInterval);
            timer.Elapsed += ObserverUpdateTimerEvent;
            // The update timer is enabled only in the updater. The other timers run in both
            // services, and their handlers return early when updater is false.
            timer.Enabled = updater;
            return timer;
        }

        private Timer ObserverBackup()
        {
            Timer timer = new Timer(60000);
            timer.Elapsed += ObserverBackupTimerEvent;
            timer.Enabled = true;
            return timer;
        }

        private Timer ObserverUpload()
        {
            Timer timer = new Timer(60000);
            timer.Elapsed += ObserverUploadTimerEvent;
            timer.Enabled = true;
            return timer;
        }

        private Timer ObserverProjDbValidation()
        {
            Timer timer = new Timer(60000);
            timer.Elapsed += ObserverProjectDatabaseEvent;
            timer.Enabled = true;
            return timer;
        }

        private Timer GuardianService()
        {
            Timer timer = new Timer(150000);
            timer.Elapsed += ObserverGuardianEvent;
            timer.Enabled = true;
            return timer;
        }

        public void ObserverUpdateTimerEvent(Object source, ElapsedEventArgs e)
        {
            observerUpdate.Enabled = false;
            try
            {
                if (!updater) return;
                // UpdateDLL returns false when it has just started a DLL update. The partner
                // service update and the version record then wait for a later tick, once the DLL
                // is current.
                if (UpdateDLL())
                {
                    UpdateService();
                    controller.UpdateDllVersion(CyviRelVersion.DLL_CURRENT_VERSION);
                }
                if (IsHourToUpdate())
                {
                    controller.RefreshServer(controller.GetApplicationID());
                    controller.AtualizarTodosAsync().Wait();
                }
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Warning, "CyviRelGuardian", LogTypes.Information, new string[2] { ex.Message, ex?.InnerException?.Message ?? string.Empty });
            }
            finally { observerUpdate.Enabled = true; }
        }

        private void UpdateService()
        {
            // This runs in both services, so each asks whether the service it watches is current
            // and triggers that service's update if it is not. In this way the updater and the
            // guardian keep each other updated.
            if (!controller.ProjectIsUpdated(serviceToGuardian, ServicesController.GetServiceVersion(serviceToGuardian)))
            {
                //Atualizador desatualizado
                LogsCyviRel.Write(LogLevels.Information, serviceToGuardian, LogTypes.Outdated);
                controller.ProjectHandler.Update(serviceToGuardian, ProjectTypes.SERVICE);
            }
        }

        private bool UpdateDLL()
        {
            if (updater)
            {
                // Only the updater checks the shared DLL. False means an update was just
                // triggered; true covers both "current" and "not the updater".
                if (!controller.ProjectIsUpdated("PelsaRel", CyviRelVersion.DLL_CURRENT_VERSION))
                {
                    LogsCyviRel.Write(LogLevels.Information, serviceToGuardian, LogTypes.Outdated);
                    controller.ProjectHandler.Update("PelsaRel", ProjectTypes.DLL);
                    return false;
                }
            }
            return true;
        }

        private void ObserverGuardianEvent(Object source, ElapsedEventArgs e)
        {
            guardianService.Enabled = false;
            try { VerifyStatusServiceToGuardian(); }
            catch (Exception ex) { LogsCyviRel.Write(LogLevels.Error, "CyviRelGuardian", LogTypes.Error, new string[2] { ex.Message, ex?.InnerException?.Message ?? string.Empty }); }
            finally { guardianService.Enabled = true; }
        }

        private void VerifyStatusServiceToGuardian()
        {
            // A missing service is installed; any other non-running state gets a Start. After an
            // install, a later 150-second tick calls Start if the service is still not running.
            if (!ServicesController.ServiceIsRunning(serviceToGuardian))
            {
                if (ServicesController.GetServiceState(serviceToGuardian) == ServiceStates.SERVICE_NOT_INSTALLED)
                    ServicesController.Install(serviceToGuardian, "");
                else ServicesController.Start(serviceToGuardian, "");
            }
        }

        public void ObserverBackupTimerEvent(Object source, ElapsedEventArgs e)
        {
            observerBackup.Enabled = false;
            try
            {
                if (!updater) return;
                CreateBackupTask();
                // ExecuteBackupTaskAsync is async void, so this call returns at once and the timer
                // is re-enabled while backups may still be running. The backup flag is what keeps
                // a second runner from starting.
                if (!backup && backupTask.Count >= 1)
                {
                    ExecuteBackupTaskAsync();
                }
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, "CyviRelService", LogTypes.Error, new string[2] { ex.Message, ex?.InnerException?.Message ?? string.Empty });
            }
            finally { observerBackup.Enabled = true; }
        }

        private void CreateBackupTask()
        {
            var id = controller.GetApplicationID();
            var srv = controller.GetServer(id);

            if (updater)
            {
                // The finished list is cleared on the first tick of a new weekday. IsHourToBackup
                // also sets lastDayBkp to the schedule's day, which is today whenever that line is
                // reached.
                if (DateTime.Now.DayOfWeek != lastDayBkp)
                {
                    LastBackupToday.Clear();
                    lastDayBkp = DateTime.Now.DayOfWeek;
                }

                foreach (DataBase db in srv.DataBases)
                {
                    if (db.BackupSettings.BackupSchedules != null)
                    {
                        db.BackupSettings.BackupSchedules.ForEach(a =>
                        {
                            // The key pairs the database Id and the schedule time, e.g. "12-900".
                            // It is used both to skip a backup already queued and, through
                            // BackupEfetuado, one already done today.
                            string backupName = string.Join("-", db.Id, a.BackupTime);
                            //Se a data atual for igual a data de execução do backup
                            if (IsHourToBackup(a))
                            {
                                //Se ainda nao fez
                                if (!BackupEfetuado(db.Id, a.BackupTime.ToString()))
                                {
                                    if (backupTask.Find(b => b.BackupName == backupName) == null)
                                    {
                                        // The Task is created unstarted, so nothing runs until
                                        // ExecuteBackupTaskAsync calls Start. The backup file name
                                        // it returns is then passed to MoveBackup.
                                        var backupThread = new Task(() =>
                                        {
                                            var file = controller.BackupDataBase(db);
                                            controller.MoveBackup(db, file);
                                        });
                                        backupTask.Add(new BackupData()
                                        {
                                            BackupTask = backupThread,
                                            BackupName = backupName,
                                        });
                                    }
                                }
                            }
                        });
                    }
                }
            }
        }

        private async void ExecuteBackupTaskAsync()
        {
            backup = true;
            try
            {
                do
                {
                    var bkp = backupTask[0];
                    // Start and Wait run on a pool thread so the blocking backup does not hold the
                    // caller. A faulted backup makes Wait throw, which lands in the catch below.
                    await Task.Run(() =>
                    {
                        bkp.BackupTask.Start();
                        bkp.BackupTask.Wait();
                    });
                    // A name enters LastBackupToday only after success and is then taken off the
                    // queue, so completed schedules are not queued again that day.
                    LastBackupToday.Add(bkp.BackupName);
                    backupTask.Remove(bkp);
                } while (backupTask.Count >= 1);
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, "CyviRelService", LogTypes.Error, new string[2] { ex.Message, ex.InnerException?.Message ?? string.Empty });
                // On failure the head item is dropped and the loop ends, so the remaining backups
                // start on a later tick. The failed schedule is not in LastBackupToday, so it is
                // queued again while its window is still open.
                backupTask.Remove(backupTask[0]);
            }
            finally { backup = false; }
        }

        private bool BackupEfetuado(string dataBaseId, string epoch)
        {
            foreach (var item in LastBackupToday)
            {
                // Each stored name is split at '-': "12-900" yields Id "12" and time "900", and
                // both must match exactly.
                var dbId = item.Split('-')[0];
                var db_Epoch = item.Split('-')[1];

                if (string.Equals(dbId, dataBaseId) && string.Equals(db_Epoch, epoch))
                {
                    return true;
                }
            }
            return false;
        }

        public void ObserverUploadTimerEvent(Object source, ElapsedEventArgs e)
        {
            observerUpload.Enabled = false;
            try
            {
                if (!updater) return;
                // The timer is turned back on once every upload has finished or failed.
                Task.WhenAll(controller.GetServer(controller.GetApplicationID()).DataBases.Select(async db =>
                {
                    // Databases are handled in parallel through Task.WhenAll, and files within one
                    // database one after another. A failure leaves the remaining .inside files in
                    // place for the next tick.
                    if (!string.IsNullOrEmpty(db.BackupSettings.TempDirectory))
                    {
                        var files = Directory.GetFiles(db.BackupSettings.TempDirectory, "*.inside");
                        foreach (var file in files)
                        {
                            var zippedFile = controller.CompressFile(file);
                            // The upload is awaited before the delete, so an upload that throws
                            // leaves the compressed file on disk.
                            await controller.UploadBackup(zippedFile, DateTime.Now, "Agendamento");
                            // CompressFile has deleted the .inside file; the compressed copy is
                            // deleted here.
                            File.Delete(zippedFile);
                        }
                    }
                })).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, "CyviRelService", LogTypes.Error, new string[1] { ex.Message ?? string.Empty });
            }
            finally { observerUpload.Enabled = true; }
        }

        public void ObserverProjectDatabaseEvent(Object source, ElapsedEventArgs e)
        {
            observerPrjDbValidation.Enabled = false;
            try
            {
                if (!updater) return;
                //Atualiza status a cada 1h
                if ((DateTime.Now - lastProjDBValidation).TotalMinutes > 60)
                {
                    var client = ApiController.Instance.ApiClient;
                    var server = controller.GetServer(controller.GetApplicationID());

                    server.DataBases.ForEach(db =>
                    {
                        // The connection test uses the ToShow() values, while the raw fields are
                        // sent to the API. A database whose Unidades table is empty is reported
                        // with Status false.
                        db.Status = DataBaseController.TestaConnection(db.ToShow().Server, db.ToShow().Name, db.ToShow().User, db.ToShow().Password);
                        client.UpdateDatabase(new UpdateDatabaseInput()
                        {
                            DatabaseId = db.Id,
                            Server = db.Server,
                            Name = db.Name,
                            User = db.User,
                            Password = db.Password,
                            ServerId = server.Id,
                            Status = db.Status,
                            Units = db.Unidades
                        });
                    });

                    foreach (ClientProject proj in server.Projects)
                    {
                        try
                        {
                            // A project counts as up only if its configuration passes and its own
                            // database was found and set up in the loop above; a missing database
                            // gives false.
                            proj.Status = ProjectController.TestarConfiguracaoProjeto(proj, server) && (server.DataBases.Find(x => x.Id == proj.DataBase)?.Status ?? false);

                            var newPrj = new UpdateProjectInput()
                                .SetServerId(server.Id)
                                .SetDatabase(proj.DataBase)
                                .SetTipo(proj.GetType().Name)
                                .SetClientProjectId(proj.ClientProjectID)
                                .SetProjectId(proj.ProjectID)
                                .SetDirectoryPath(proj.DirectoryPath)
                                .SetCurrentVersion(proj.CurrentVersion)
                                .SetLastUpdate(DateTime.Now)
                                .SetStatus(proj.Status);

                            // These are exact type comparisons, so only APIClientProject and
                            // SetupExeProject instances themselves get their extra fields, not
                            // subclasses.
                            if (proj.GetType() == typeof(APIClientProject))
                            {
                                APIClientProject api = (APIClientProject)proj;
                                newPrj
                                    .SetSiteName(api.SiteName)
                                    .SetPort(api.Port)
                                    .SetUseSubdomain(api.UseSubdomain)
                                    .SetSubdomainName(api.SubdomainName)
                                    .SetSubdomainPort(api.SubdomainPort)
                                    .SetMoniAddress(api.MoniAddress);
                            }

                            if (proj.GetType() == typeof(SetupExeProject))
                            {
                                SetupExeProject setupExe = (SetupExeProject)proj;
                                newPrj.SetInstanceName(setupExe.InstanceName);
                            }

                            client.UpdateProject(newPrj);
                        }
                        catch (Exception exc)
                        {
                            // A message containing "não encontrada" or "não encontrado" skips just
                            // that project. Any other error aborts the pass, which is logged below
                            // and leaves lastProjDBValidation unchanged, so the next minute
                            // retries.
                            if (exc.Message.Contains("não encontrada") || exc.Message.Contains("não encontrado"))
                                continue;
                            else
                                throw exc;
                        }
                    }
                    lastProjDBValidation = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                LogsCyviRel.Write(LogLevels.Error, "CyviRelService", LogTypes.Error, new string[1] { ex.Message ?? string.Empty });
            }
            finally { observerPrjDbValidation.Enabled = true; }
        }
    }
}
