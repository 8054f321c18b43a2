using System;
using System.IO;
using PelsaRel.Functions;
using Xunit;

namespace PelsaRel.Tests
{
    public class LogsTests
    {
        [Fact]
        public void WriteAppendsTextAndArgsToTodaysFile()
        {
            var marker = Guid.NewGuid().ToString("N");
            LogsCyviRel.Write(LogLevels.Information, "J27", LogTypes.Information, new[] { marker, "second" });

            var file = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Logs", DateTime.Now.ToString("yyyyMMdd") + ".txt");
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var text = new StreamReader(stream).ReadToEnd();
            Assert.Contains("Processo (J27) " + marker + "; second", text);
        }
    }
}
