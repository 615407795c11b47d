/*
 * Checks that LogManager's named loggers reach the log4net repository configured for tests,
 * reading the events back from its MemoryAppender.
 */
using System;
using System.Linq;
using log4net.Appender;
using Neptune.Log;
using Xunit;

namespace Neptune.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Single throws unless the repository has exactly one MemoryAppender. Each line is the
        /// logger name, a space, then the rendered message.
        /// </summary>
        internal static string[] Logged()
        {
            var memory = log4net.LogManager.GetRepository(LogManager.RepositoryName).GetAppenders().OfType<MemoryAppender>().Single();
            return memory.GetEvents().Select(e => e.LoggerName + " " + e.RenderedMessage).ToArray();
        }

        [Fact]
        public void ErrorLoggerWritesToConfiguredAppender()
        {
            LogManager.ErrorLogger.Error("disk full");
            Assert.Contains("ErrorLogger disk full", Logged());
        }

        [Fact]
        public void MetricLogsSuccessOrFailureOfFunction()
        {
            // Metric returns the function's own result, 42, and logs a Success line.
            Assert.Equal(42, LogManager.MetricLogger.Metric("Answer", () => 42));
            Assert.Contains(Logged(), l => l.StartsWith("MetricLogger [Answer][Success]"));

            // The exception is rethrown with its message intact, and a Failed line records that
            // message with spaces as +.
            var thrown = Assert.Throws<InvalidOperationException>(() =>
                LogManager.MetricLogger.Metric<int>("Broken", () => throw new InvalidOperationException("no answer")));
            Assert.Equal("no answer", thrown.Message);
            Assert.Contains(Logged(), l => l.StartsWith("MetricLogger [Broken][Failed]") && l.Contains("no+answer"));
        }
    }
}
