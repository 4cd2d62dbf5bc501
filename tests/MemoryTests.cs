/*
 * Runs the memory provider's physical, page file and virtual memory instances in a WMI host.
 * Readings are compared with /proc/meminfo, set and get methods are checked for accepting or
 * refusing values, and the physical monitoring thread's alerts are watched in the ESMMemoryUsage
 * event log. Call returns 0 for accepted and uint.MaxValue for refused. Tests that enable
 * monitoring clear the flags again before the host is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using ESM.AS.Provider.GeneralInformation;
using ESM.AS.Provider.Memory;
using ESM.AS.Provider.Monitor;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class MemoryTests
    {
        public MemoryTests()
        {
            TestEnv.Init();
        }

        static Host StartHost()
        {
            return Host.Start(0, typeof(ESM_PhysicalMemory).Assembly, typeof(ESM_GeneralInformation).Assembly);
        }

        static uint Call(string path, string method, params object[] args)
        {
            return Convert.ToUInt32(new ManagementObject(path).InvokeMethod(method, args));
        }

        static long MemInfo(string name)
        {
            // MemInfo takes the first line starting with the name and a colon, then parses the
            // second token: "MemTotal:  16384000 kB" yields 16384000. The provider's values are
            // therefore compared in the file's kB units.
            string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(name + ":"));
            return long.Parse(line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        }

        [Fact]
        public void UsedAndStatusAreReadFromThisMachine()
        {
            using (StartHost())
            {
                ManagementObject physical = new ManagementObject("ESM_PhysicalMemory=@");
                long used = Convert.ToInt64(physical["Used"]);
                Assert.InRange(used, 1, MemInfo("MemTotal"));
                // Used must be within MemTotal / 20 of MemTotal - MemAvailable; a total of
                // 16000000 kB allows a difference of up to 800000 kB.
                Assert.True(Math.Abs(used - (MemInfo("MemTotal") - MemInfo("MemAvailable"))) < MemInfo("MemTotal") / 20);
                // Page file use must match swap use exactly.
                Assert.Equal(MemInfo("SwapTotal") - MemInfo("SwapFree"), Convert.ToInt64(new ManagementObject("ESM_PageFile=@")["Used"]));
                Assert.Equal(0u, (uint)new ManagementObject("ESM_VirtualMemory=@")["ThreadRunning"]);

                // With monitoring on and the error threshold below use, Status reads FatalOver
                // without an alert.
                Assert.Equal(0u, Call("ESM_VirtualMemory=@", "SetFlags", (short)1, (short)0));
                // Thresholds of 4, 3, 2, 1 are far below any physical use in kB.
                Assert.Equal(0u, Call("ESM_VirtualMemory=@", "SetThreshold", new long[] { 4, 3, 2, 1 }, null));
                Assert.Equal((short)DeviceStatus.FatalOver, new ManagementObject("ESM_VirtualMemory=@")["Status"]);
                Assert.DoesNotContain(TestEnv.Events("ESMMemoryUsage"), e => e.InstanceId == 0xC0000201);
                Call("ESM_VirtualMemory=@", "SetFlags", (short)0, (short)0);
            }
        }

        [Fact]
        public void FlagThresholdAndIntervalTasksKeepValidValuesAndRefuseOthers()
        {
            const string path = "ESM_PageFile=@";
            using (StartHost())
            {
                // The page file accepts flags (1, 1) but refuses a first flag of 2.
                Assert.Equal(0u, Call(path, "SetFlags", (short)1, (short)1));
                Assert.Equal(uint.MaxValue, Call(path, "SetFlags", (short)2, (short)0));
                object[] flags = { null, null };
                Assert.Equal(0u, Call(path, "GetFlags", flags));
                Assert.Equal(new object[] { (short)1, (short)1 }, flags);

                // A first value below the second is refused, while the descending set 400, 300,
                // 200, 100 is accepted.
                Assert.Equal(uint.MaxValue, Call(path, "SetThreshold", new long[] { 100, 300, 200, 50 }, null));
                Assert.Equal(0u, Call(path, "SetThreshold", new long[] { 400, 300, 200, 100 }, null));
                object[] thresholds = { null, null };
                Assert.Equal(0u, Call(path, "GetThreshold", thresholds));
                Assert.Equal(new long[] { 400, 300, 200, 100 }, thresholds[0]);
                // Defaults come from the physical instance: the first is 95% of MemTotal with
                // integer division (16000000 gives 15200000), and the four values strictly
                // descend.
                Assert.Equal(0u, Call("ESM_PhysicalMemory=@", "GetDefaultThreshold", thresholds));
                long[] defaults = (long[])thresholds[0];
                Assert.Equal(MemInfo("MemTotal") * 95 / 100, defaults[0]);
                Assert.True(defaults[0] > defaults[1] && defaults[1] > defaults[2] && defaults[2] > defaults[3]);

                // An interval of 0 is refused, and 32767, the largest short, is accepted; the
                // second value reads -1 and the default interval is 5.
                Assert.Equal(uint.MaxValue, Call(path, "SetSampleInterval", (short)0, (short)0));
                Assert.Equal(0u, Call(path, "SetSampleInterval", (short)32767, (short)0));
                object[] interval = { null, null };
                Assert.Equal(0u, Call(path, "GetSampleInterval", interval));
                Assert.Equal(new object[] { (short)32767, (short)-1 }, interval);
                Assert.Equal(0u, Call(path, "GetDefaultSampleInterval", interval));
                Assert.Equal((short)5, interval[0]);
                Call(path, "SetFlags", (short)0, (short)0);
            }
        }

        [Fact]
        public void MonitoringThreadAlertsOnceAndAgainWhenRecovered()
        {
            const string path = "ESM_PhysicalMemory=@";
            using (StartHost())
            {
                Call(path, "SetFlags", (short)0, (short)0);
                Assert.Equal(0u, Call(path, "SetFlags", (short)1, (short)0));
                Assert.Equal(0u, Call(path, "SetSampleInterval", (short)1, (short)0));
                Assert.Equal(0u, Call(path, "SetThreshold", new long[] { 4, 3, 2, 1 }, null));
                Assert.Equal(0u, Call(path, "StartMonitoringThread"));
                try
                {
                    // With tiny thresholds and a 1-second interval, the first sample should
                    // already raise an alert.
                    Assert.True(WaitForEvents(1));
                    // The pause lets more samples run while still over the threshold, so the exact
                    // two-event list checked below also shows no repeated alert.
                    Thread.Sleep(2500);
                    // The threshold is raised behind the thread's back: a bind outside service
                    // mode would stop the thread.
                    MonitorSettingBuilder.Build(DeviceType.Physical, 0).ThresholdSet.SetThreshold(new long[] { long.MaxValue, long.MaxValue - 1, long.MaxValue - 2, long.MaxValue - 3 });
                    Assert.True(WaitForEvents(2));
                    // Exactly one over-threshold alert is expected, followed by one recover alert,
                    // in that order.
                    Assert.Equal(new long[] { 0xC0000101, 0x40000104 }, PhysicalEvents());
                }
                finally
                {
                    Assert.Equal(0u, Call(path, "StopMonitoringThread"));
                    Call(path, "SetFlags", (short)0, (short)0);
                }
                // ThreadRunning is read after the stop call and the flag reset, outside the
                // finally block.
                Assert.Equal(0u, (uint)new ManagementObject(path)["ThreadRunning"]);
            }
        }

        static long[] PhysicalEvents()
        {
            // Keeps IDs whose bits 8 to 15 equal 1: 0xC0000101 & 0xFF00 is 0x100 and is kept,
            // while 0xC0000201 gives 0x200 and is dropped.
            return TestEnv.Events("ESMMemoryUsage").Select(e => e.InstanceId).Where(id => (id & 0xFF00) == 0x100).ToArray();
        }

        static bool WaitForEvents(int count)
        {
            // Polls up to 100 times at 100 ms intervals until enough physical memory events exist.
            for (int i = 0; i < 100 && PhysicalEvents().Length < count; i++)
            {
                Thread.Sleep(100);
            }
            return PhysicalEvents().Length >= count;
        }
    }
}
