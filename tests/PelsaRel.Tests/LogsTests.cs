/*
 * Checks that the log writer appends to today's file and that cleanup deletes only logs older than
 * thirty days, using the Logs folder built from the base directory.
 */
using System;
using System.IO;
using PelsaRel.Functions;
using Xunit;

namespace PelsaRel.Tests
{
    public class LogsTests
    {
        private static readonly string Folder = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Logs");

        [Fact]
        public void WriteAppendsTextAndArgsToTodaysFile()
        {
            var marker = Guid.NewGuid().ToString("N");
            // The expected line has the process name in "Processo (J27) " followed by the args
            // joined with "; ".
            LogsCyviRel.Write(LogLevels.Information, "J27", LogTypes.Information, new[] { marker, "second" });

            var text = Stubs.TodaysLog();
            Assert.Contains("Processo (J27) " + marker + "; second", text);
        }

        [Fact]
        public void DeleteRemovesLogsOlderThanThirtyDays()
        {
            Directory.CreateDirectory(Folder);
            var old = Path.Combine(Folder, "20200101.txt");
            var recent = Path.Combine(Folder, "20200102.txt");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // Both files are named for old dates, but only the one with both times set 31 days
            // back may be deleted, so Delete is expected to go by file times, not names.
            File.SetCreationTime(old, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));

            LogsCyviRel.Delete();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
        }
    }
}
