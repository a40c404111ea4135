using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.Common.Logging;
using Xunit;

namespace Calmedor.Tests.Common
{
    [Collection("LoggerWorkers")]
    public class LoggingTests : IDisposable
    {
        private readonly string dir = TempDir.Create();

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void EntryTextHasUtcTimeLevelLoggerAndMessage()
        {
            var entry = new LogEntry { DateTime = new DateTime(2020, 1, 2, 10, 0, 0, DateTimeKind.Utc), Level = LogLevel.Info, LoggerName = "Svc", Message = "started" };
            Assert.Equal("01/02/2020 10:00:00 [INF] [Svc] started", entry.ToString());

            entry.LoggerName = " ";
            entry.Level = LogLevel.Warn;
            Assert.Equal("01/02/2020 10:00:00 [WRN] started", entry.ToString());
        }

        [Fact]
        public void StartKeepsTheNewest31LogFiles()
        {
            for (var i = 0; i < 40; i++)
            {
                File.WriteAllText(Path.Combine(dir, $"old{i:00}.txt"), "");
                Thread.Sleep(20);
            }

            using (var worker = new LoggerWorker(dir, "log", LogLevel.Debug))
                worker.Start();

            var names = Directory.GetFiles(dir, "*.txt").Select(Path.GetFileName).ToList();
            Assert.Equal(32, names.Count);
            Assert.DoesNotContain("old08.txt", names);
            Assert.Contains("old09.txt", names);
            Assert.Single(names, name => name.StartsWith("log-"));

            var nameTooLong = new LoggerWorker(dir, new string('n', 300), LogLevel.Debug);
            var start = Task.Run(() => nameTooLong.Start());
            Assert.Same(start, Task.WhenAny(start, Task.Delay(5000)).Result);
            Assert.IsAssignableFrom<IOException>(start.Exception.InnerException);
        }

        [Fact]
        public void LoggerWritesOnlyEntriesAtTheWorkersLevel()
        {
            LoggerWorkers.DefaultKey = nameof(LoggerWritesOnlyEntriesAtTheWorkersLevel);
            var worker = LoggerWorkers.GetOrAdd(() => new LoggerWorker(dir, "log", LogLevel.Warning));
            worker.Start();
            var logged = new List<LogEntry>();
            var done = new ManualResetEventSlim();
            worker.MessagesLogged += (sender, entries) =>
            {
                logged.AddRange(entries);
                if (logged.Any(entry => entry.Message == "last"))
                    done.Set();
            };

            var logger = new Logger("Svc");
            logger.Debug("hidden");
            logger.Warn("shown");
            logger.Error("last");
            Assert.True(done.Wait(5000));
            worker.Dispose();

            Assert.Equal(new[] { "shown", "last" }, logged.Select(entry => entry.Message));
            var lines = File.ReadAllLines(Directory.GetFiles(dir).Single());
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("[WRN] [Svc] shown", lines[0]);
        }
    }
}
