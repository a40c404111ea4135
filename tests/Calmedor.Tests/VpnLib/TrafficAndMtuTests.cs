using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using Calmedor.ComLib;
using Timing;
using TrafficMonitoring;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    // Tests that write a tool and start it run one at a time: a process started meanwhile elsewhere would
    // hold the tool file open and its start would fail.
    [Collection("Fake tools")]
    public class TrafficAndMtuTests
    {
        // The tools' output arrives on pool threads, which the other tests' blocking waits can hold up
        // for seconds on two cores; more threads from the start keep the start timeouts meaningful.
        static TrafficAndMtuTests() => System.Threading.ThreadPool.SetMinThreads(16, 16);

        private sealed class Counters : ITimestampSource
        {
            private readonly Queue<long> values = new Queue<long>(new long[] { 1000, 1500, 1800 });
            private long last;

            public long GetStartTicks()
            {
                lock (values)
                    return last = values.Count > 0 ? values.Dequeue() : last;
            }

            public long GetEndTicks() => 10;
        }

        [Fact]
        public void TrafficUpdatesCarryTheGrowthSinceTheLastOne()
        {
            var updates = new BlockingCollection<TrafficInfo>();
            using (var monitor = TrafficMonitor.Start(new Counters(), new TrafficMonitorParams { Interval = 10, CurrentTrafficIn = 100 }, out _))
            {
                monitor.TrafficInfoUpdated += (s, info) => updates.Add(info);
                Assert.True(updates.TryTake(out var first, TimeSpan.FromSeconds(10)));
                Assert.True(updates.TryTake(out var second, TimeSpan.FromSeconds(10)));

                Assert.Equal(500UL, first.AddedTrafficSinceLastUpdateIn);
                Assert.Equal(600UL, first.CurrentTrafficIn);
                Assert.Equal(300UL, second.AddedTrafficSinceLastUpdateIn);
                Assert.Equal(900UL, second.CurrentTrafficIn);
                Assert.Equal(0UL, second.AddedTrafficSinceLastUpdateOut);
            }
        }

        [Fact]
        public void MtuDetectorStartsWhenTheToolReportsAnMtu()
        {
            // The tool lies beside the engine under its (here placeholder) name; this one reports an MTU,
            // then a pending ping, and quits on the stop command.
            string tool = Path.Combine(Path.GetDirectoryName(typeof(ProcessRunner).Assembly.Location), Environment.Is64BitOperatingSystem ? "#758" : "#734");
            File.WriteAllText(tool, "#!/bin/sh\nread name\necho \"mtu #1232:1400\"\necho \"ping #978\"\nwhile read l; do [ \"$l\" = \"#886\" ] && exit 0; done\n");
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            try
            {
                var detector = new ProcessRunner();

                Assert.True(detector.TryStart(IPAddress.Loopback, "vpn", out int processId, out int mtu));
                Assert.Equal(1400, mtu);
                Assert.NotEqual(0, processId);

                detector.Stop();
            }
            finally
            {
                File.Delete(tool);
            }
        }
    }
}
