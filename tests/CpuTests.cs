/*
 * Runs the processor provider in a WMI host together with the general information assembly. It
 * checks that the provider lists the total plus one instance per processor, that loads follow real
 * use, and that flag, threshold and interval methods accept or refuse values. It also checks that
 * the monitoring thread raises and clears alerts in the ESMCpuPerf event log. In these tests 0
 * from Call means accepted and uint.MaxValue means refused. Tests that turn monitoring on set
 * every flag back to 0 before the host is disposed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using ESM.AS.Provider.Cpu;
using ESM.AS.Provider.GeneralInformation;
using ESM.AS.Provider.Monitor;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class CpuTests
    {
        public CpuTests()
        {
            TestEnv.Init();
        }

        static Host StartHost()
        {
            return Host.Start(0, typeof(ESM_Processor).Assembly, typeof(ESM_GeneralInformation).Assembly);
        }

        static uint Call(string path, string method, params object[] args)
        {
            // InvokeMethod copies out parameters back into the args array, which is how the Get
            // methods below fill the values array.
            return Convert.ToUInt32(new ManagementObject(path).InvokeMethod(method, args));
        }

        /// <summary>Keeps one thread busy for the time given.</summary>
        static Thread Spin(int milliseconds)
        {
            // The loop never sleeps, so the thread uses up CPU time for the whole period.
            Thread thread = new Thread(() => { Stopwatch watch = Stopwatch.StartNew(); while (watch.ElapsedMilliseconds < milliseconds) { } });
            thread.Start();
            return thread;
        }

        static long[] LoadsOneMinute()
        {
            // Instances are sorted by Index; element 0 is the total, as the load checks below
            // treat it.
            return new ManagementClass("ESM_Processor").GetInstances().Cast<ManagementObject>()
                .OrderBy(o => (uint)o["Index"]).Select(o => Convert.ToInt64(o["LoadOneMinute"])).ToArray();
        }

        [Fact]
        public void ListShowsTheTotalAndEachProcessorWithLoadsThatFollowUse()
        {
            using (StartHost())
            {
                Assert.Equal(Environment.ProcessorCount + 1, LoadsOneMinute().Length);
                // One busy thread fills one processor's worth of time, wherever it is scheduled.
                Spin(1500).Join();
                long[] busy = LoadsOneMinute();
                // On 4 processors the total must reach 100 / 4 - 10 = 15, and the per-processor
                // loads must add up to at least 90; the message lists every load on failure.
                Assert.True(busy[0] >= 100 / Environment.ProcessorCount - 10 && busy.Skip(1).Sum() >= 90, string.Join(",", busy));
                Assert.All(busy, load => Assert.InRange(load, 0, 100));
            }
        }

        [Fact]
        public void FlagThresholdAndIntervalTasksKeepValidValuesAndRefuseOthers()
        {
            const string path = "ESM_Processor.Index=1";
            using (StartHost())
            {
                // A second flag value of 2 is refused, while (1, 0) is accepted and read back
                // unchanged.
                Assert.Equal(uint.MaxValue, Call(path, "SetFlags", (short)0, (short)2));
                Assert.Equal(0u, Call(path, "SetFlags", (short)1, (short)0));
                object[] values = { null, null };
                Assert.Equal(0u, Call(path, "GetFlags", values));
                Assert.Equal(new object[] { (short)1, (short)0 }, values);

                values = new object[2];
                Assert.Equal(0u, Call(path, "GetDefaultThreshold", values));
                Assert.Equal(new long[] { 95, 90, 85, 80 }, values[0]);
                // A first value above 100 is refused, and so is a first value equal to the second;
                // 100, 90, 80, 0 is accepted.
                Assert.Equal(uint.MaxValue, Call(path, "SetThreshold", new long[] { 101, 90, 80, 70 }, null));
                Assert.Equal(uint.MaxValue, Call(path, "SetThreshold", new long[] { 90, 90, 80, 70 }, null));
                Assert.Equal(0u, Call(path, "SetThreshold", new long[] { 100, 90, 80, 0 }, null));
                Assert.Equal(0u, Call(path, "GetThreshold", values));
                Assert.Equal(new long[] { 100, 90, 80, 0 }, values[0]);

                // An interval of 61 or 0 is refused and 60 is accepted.
                Assert.Equal(uint.MaxValue, Call(path, "SetSampleInterval", (short)61, (short)0));
                Assert.Equal(uint.MaxValue, Call(path, "SetSampleInterval", (short)0, (short)0));
                Assert.Equal(0u, Call(path, "SetSampleInterval", (short)60, (short)0));
                values = new object[2];
                // The interval set through Index=1 is read back through Index=0, so the interval
                // is shared by all instances; the second value reads -1.
                Assert.Equal(0u, Call("ESM_Processor.Index=0", "GetSampleInterval", values));
                Assert.Equal(new object[] { (short)60, (short)-1 }, values);
                Call(path, "SetFlags", (short)0, (short)0);
            }
        }

        [Fact]
        public void MonitoringThreadAlertsForTheTotalAndTheBusyProcessorAndRecovers()
        {
            // Slot count is the processors plus the total, for example 9 on an 8-processor
            // machine.
            int slots = Environment.ProcessorCount + 1;
            using (StartHost())
            {
                for (int i = 0; i < slots; i++)
                {
                    Assert.Equal(0u, Call("ESM_Processor.Index=" + i, "SetFlags", (short)1, (short)0));
                    // Thresholds of 3, 2, 1, 0 are below the load of the busy processor, so the
                    // spin below crosses them.
                    Assert.Equal(0u, Call("ESM_Processor.Index=" + i, "SetThreshold", new long[] { 3, 2, 1, 0 }, null));
                }
                // One call sets the interval for every slot, since the interval is shared.
                Call("ESM_Processor.Index=0", "SetSampleInterval", (short)1, (short)0);
                Assert.Equal(0u, Call("ESM_Processor", "StartMonitoringThread"));
                try
                {
                    Spin(3000).Join();
                    // WaitFor polls for up to about 10 seconds until both alert IDs appear.
                    Assert.True(WaitFor(ids => ids.Contains(0xC0000001) && ids.Contains(0xC0000011)));
                    // Raised behind the thread's back: a bind outside service mode would stop it.
                    for (uint i = 0; i < slots; i++)
                    {
                        // Thresholds of 100, 99, 98, 97 sit at or above the top of the 0 to 100
                        // load range, so every slot falls below its recover levels.
                        MonitorSettingBuilder.Build(DeviceType.Cpu, i).ThresholdSet.SetThreshold(new long[] { 100, 99, 98, 97 });
                    }
                    Assert.True(WaitFor(ids => ids.Contains(0x40000004) && ids.Contains(0x40000014)));
                    // The first alert ID appears exactly once, so staying over the threshold did
                    // not raise it again.
                    Assert.Equal(1, CpuEvents().Count(id => id == 0xC0000001));
                }
                finally
                {
                    // Stopping the thread and clearing the flags happen even if an assertion above
                    // fails.
                    Assert.Equal(0u, Call("ESM_Processor", "StopMonitoringThread"));
                    for (int i = 0; i < slots; i++)
                    {
                        Call("ESM_Processor.Index=" + i, "SetFlags", (short)0, (short)0);
                    }
                }
            }
        }

        static long[] CpuEvents()
        {
            return TestEnv.Events("ESMCpuPerf").Select(e => e.InstanceId).ToArray();
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, then evaluates once more so the result
        /// reflects the latest events.
        /// </summary>
        static bool WaitFor(Func<long[], bool> condition)
        {
            for (int i = 0; i < 100 && !condition(CpuEvents()); i++)
            {
                Thread.Sleep(100);
            }
            return condition(CpuEvents());
        }
    }
}
