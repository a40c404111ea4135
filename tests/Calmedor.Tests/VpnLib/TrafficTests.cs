using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Calmedor.ComLib;
using Timing;
using TrafficMonitoring;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    public class TrafficTests
    {
        // The monitor's updates arrive on pool threads, which the other tests' blocking waits can hold up
        // for seconds on two cores; more threads from the start keep the waits meaningful.
        static TrafficTests() => System.Threading.ThreadPool.SetMinThreads(16, 16);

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
    }
}
