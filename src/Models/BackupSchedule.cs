/*
 * Holds one weekly backup slot: a day of the week plus a time stored as Unix seconds, which
 * GetBackupTime turns back into a local DateTime.
 */
using System;

namespace PelsaRel.Models
{
    public class BackupSchedule
    {
        protected BackupSchedule() { }
        public BackupSchedule(DayOfWeek BackupDay, long BackupTime)
        {
            this.BackupDay = BackupDay;
            this.BackupTime = BackupTime;
        }

        public DayOfWeek BackupDay { get; private set; }
        public long BackupTime { get; private set; }

        public DateTime GetBackupTime()
        {
            DateTime startDate = new DateTime(1970, 01, 01);
            // Add the seconds and return the result. 
            startDate = startDate.AddSeconds(BackupTime);
            // The epoch DateTime has unspecified kind, which ToLocalTime treats as UTC.
            return startDate.ToLocalTime();
        }
    }
}
