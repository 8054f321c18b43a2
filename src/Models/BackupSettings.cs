/*
 * Holds a database's backup folders and its list of weekly schedules. SetValues parses
 * comma-separated day numbers and hours into schedules, and SchedulesToString renders the list
 * grouped by day with upper-cased pt-BR day names. ClearSchedules and ClearFolders reset part of
 * the state and return the same instance for chaining.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRel.Models
{
    public class BackupSettings
    {
        public BackupSettings() :
            this(null, null, new List<BackupSchedule>())
        {
        }

        public BackupSettings(string Directory, string TempDirectory, List<BackupSchedule> BackupSchedules)
        {
            this.Directory = Directory;
            this.TempDirectory = TempDirectory;

            this.BackupSchedules = BackupSchedules;
        }

        public string Directory { get; private set; }
        public string TempDirectory { get; private set; }

        public List<BackupSchedule> BackupSchedules { get; private set; }

        /// <summary>
        /// The folders are always replaced. Schedules are added only when both strings are
        /// non-empty, and existing ones are kept, so call ClearSchedules first to replace them.
        /// </summary>
        public BackupSettings SetValues(string Directory, string TempDirectory, string backupDay, string backupHour)
        {
            this.Directory = Directory;
            this.TempDirectory = TempDirectory;

            if (!string.IsNullOrEmpty(backupDay) && !string.IsNullOrEmpty(backupHour))
            {
                SetBackupSchedules(backupHour, backupDay);
            }

            return this;
        }

        /// <summary>
        /// Builds every hour-day pair: "8,20" with "1,3" gives Monday and Wednesday at 08:00 and
        /// 20:00, four schedules. Day numbers follow DayOfWeek, where 0 is Sunday. A pair with the
        /// same day and seconds as an existing schedule is skipped.
        /// </summary>
        private void SetBackupSchedules(string backupHour, string backupDay)
        {
            string[] days = backupDay.Split(',');
            string[] hours = backupHour.Split(',');

            foreach (var hour in hours)
            {
                foreach (var day in days)
                {
                    // The hour is added to a fixed reference day, then formatted and parsed back
                    // with the local offset. Read by GetBackupTime in the same time zone, the
                    // stored seconds show the entered hour again, e.g. "8" gives 08:00.
                    var totalSeconds = DateTimeOffset.Parse(new DateTime(2023, 1, 1).AddHours(Convert.ToDouble(hour)).ToString()).ToUnixTimeSeconds();

                    var newDay = (DayOfWeek)Convert.ToInt32(day);

                    BackupSchedule backupSchedule = new BackupSchedule(newDay, totalSeconds);

                    if (BackupSchedules.Find(x => x.BackupDay == backupSchedule.BackupDay && x.BackupTime == backupSchedule.BackupTime) == null)
                        BackupSchedules.Add(backupSchedule);
                }
            }
        }

        /// <summary>
        /// Sorts by day only, so times within a day keep their insertion order. Mon 08:00, Mon
        /// 20:00 and Wed 08:00 give the Monday name with "08:00,20:00", then "; ", then the
        /// Wednesday name with "08:00". An empty list gives an empty string.
        /// </summary>
        public string SchedulesToString()
        {
            DayOfWeek dayOfWeek = DayOfWeek.Sunday;
            string day = "";
            var backupSchedules = BackupSchedules.OrderBy(a => a.BackupDay).ToList();
            int count = 0;

            List<string> dayHours = new List<string>();
            List<string> hoursString = new List<string>();

            foreach (BackupSchedule backupSchedule in backupSchedules)
            {
                count++;

                if (string.IsNullOrEmpty(day))
                {
                    dayOfWeek = backupSchedule.BackupDay;
                    day = backupSchedule.BackupDay.ToString();
                }

                if (dayOfWeek == backupSchedule.BackupDay)
                {
                    hoursString.Add(backupSchedule.GetBackupTime().ToString("HH:mm"));
                }

                // Runs on a day change or at the last item: it emits the finished day and starts
                // the next group with the current time, which the add above skipped. A day change
                // at the last item emits that single-item group as well.
                if (dayOfWeek != backupSchedule.BackupDay || backupSchedules.Count == count)
                {
                    bool dayChanged = dayOfWeek != backupSchedule.BackupDay;
                    System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("pt-BR");
                    day = cultureInfo.DateTimeFormat.GetDayName(dayOfWeek).ToUpper(cultureInfo);
                    string join = day + ": " + string.Join(",", hoursString);
                    hoursString.Clear();

                    dayHours.Add(join);
                    dayOfWeek = backupSchedule.BackupDay;

                    hoursString.Add(backupSchedule.GetBackupTime().ToString("HH:mm"));

                    if (dayChanged && backupSchedules.Count == count)
                        dayHours.Add(cultureInfo.DateTimeFormat.GetDayName(dayOfWeek).ToUpper(cultureInfo) + ": " + string.Join(",", hoursString));
                }
            }

            return string.Join("; ", dayHours);
        }

        public BackupSettings ClearSchedules()
        {
            BackupSchedules = new List<BackupSchedule>();
            return this;
        }

        public BackupSettings ClearFolders()
        {
            Directory = "";
            TempDirectory = "";

            return this;
        }
    }
}
