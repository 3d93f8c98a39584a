using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogEventWritesAnEntryAndRotatesALogOlderThanADay()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var logger = new Logger.Logger(file);
            logger.LogEvent("first entry");
            Assert.Contains("first entry", File.ReadAllText(file));

            File.SetCreationTime(file, DateTime.Now.AddDays(-2));
            File.SetLastWriteTime(file, DateTime.Now.AddDays(-2));
            logger.LogEvent("second entry");

            Assert.Contains("first entry", File.ReadAllText(file + ".1"));
            string fresh = File.ReadAllText(file);
            Assert.Contains("second entry", fresh);
            Assert.DoesNotContain("first entry", fresh);

            // The fresh log is not rotated again on the next entry.
            logger.LogEvent("third entry");
            Assert.Contains("second entry", File.ReadAllText(file));
        }
    }
}
