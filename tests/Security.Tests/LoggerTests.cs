using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LogEventWritesAnEntry()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            new Logger.Logger(file).LogEvent("hello world");
            Assert.Contains("hello world", File.ReadAllText(file));
        }
    }
}
