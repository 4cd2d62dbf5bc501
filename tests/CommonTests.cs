/*
 * Checks the alert and trace log helpers. Alerts go to the event log with an entry type taken from
 * the top nibble of their ID, and refused IDs leave lines in log files instead of events. Trace
 * logs read their settings from the registry, drop messages below their level and rotate by size.
 * xUnit builds a new instance for each test, so TestEnv.Init in the constructor runs before every
 * test.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using ESM.AS.Common.Alert;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;
using Microsoft.Win32;
using Xunit;

namespace ESM.Tests
{
    public class CommonTests
    {
        public CommonTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// Every field except ID, source and replacement strings is fixed, so each test varies only
        /// what the event log check looks at.
        /// </summary>
        static Alert NewAlert(uint id, string source, params string[] values)
        {
            return new Alert("trap", id, source, "Warning", "ESM/Test", System.DateTime.Now, "detail", "deal", new byte[] { 1, 2 }, values);
        }

        [Fact]
        public void AlertLandsInEventLogWithTheTypeOfItsIdNibble()
        {
            // Top nibbles C, 8 and 4 are expected to become Error, Warning and Information entries
            // in that order; all three flags passed to ReportEvent are true.
            Assert.True(NewAlert(0xC0000101, "CommonTestSrc", "a1", "b1").ReportEvent(true, true, true));
            Assert.True(NewAlert(0x80000102, "CommonTestSrc", "a2").ReportEvent(true, true, true));
            Assert.True(NewAlert(0x40000103, "CommonTestSrc", "a3").ReportEvent(true, true, true));

            // The positional type check below relies on the entries coming back in the order the
            // three alerts were reported.
            EventLogEntry[] events = TestEnv.Events("CommonTestSrc");
            Assert.Equal(new[] { EventLogEntryType.Error, EventLogEntryType.Warning, EventLogEntryType.Information },
                events.Select(e => e.EntryType).ToArray());
            Assert.Equal(new[] { "a1", "b1" }, events[0].ReplacementStrings);
            // InstanceId holds the full ID as a long, so 0xC0000101 keeps its high bits rather
            // than only the low word.
            Assert.Equal(0xC0000101L, events[0].InstanceId);
        }

        [Fact]
        public void AlertWithZeroOrUnknownNibbleIsRefusedAndLogged()
        {
            Alert zero = NewAlert(0, "CommonTestBad");
            Assert.False(zero.ReportEvent(true, true, true));
            // ID 0 has no usable nibble: ReportEvent returns false and ErrorCode reads 4.
            Assert.Equal(4, zero.ErrorCode);
            // Top nibble 2 is also refused, even with the first two flags false.
            Assert.False(NewAlert(0x20000001, "CommonTestBad").ReportEvent(false, false, true));
            // Neither refused alert creates an entry, so the failures can only be seen in the two
            // log files read next.
            Assert.Empty(TestEnv.Events("CommonTestBad"));
            // The rejected ID is written in hex without a prefix, for example 0x20000001 as
            // "20000001".
            Assert.Contains("EventID is invalid value. 20000001", File.ReadAllText(Path.Combine(TestEnv.EsmDir, "log", "AlertEventLog.log")));
            Assert.Contains("Report by EventLog failed.", File.ReadAllText(Path.Combine(TestEnv.EsmDir, "log", "Alert.log")));
        }

        [Fact]
        public void TraceLogFollowsRegistryConfigurationAndLevel()
        {
            string path = Path.Combine(TestEnv.EsmDir, "conf", "Configured.log");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\ESMAgent\Log\CommonTest"))
            {
                // Forward slashes from Path.Combine are turned into backslashes before the path is
                // stored in the registry value.
                key.SetValue("FilePath", path.Replace('/', '\\'));
                // Level 2 lets the Warning message through and filters the Information one, as the
                // single expected line shows.
                key.SetValue("LogLevel", 2);
                key.SetValue("MaxLogSize", 100000);
                key.SetValue("Generation", 3);
            }
            TraceLogConfig config = new TraceLogConfig("CommonTest");
            Assert.True(config.IsValid);
            TraceLog log = new TraceLog(config.FilePath, config.LogLevel, config.MaxLogSize, config.Generation);
            log.OutputLog(TraceLog.Warning, "warn {0}", 7);
            log.OutputLog(TraceLog.Information, "not written");
            // Each line is cut from four characters before its last space, which drops the line
            // prefix: in "... warn 7" the last space precedes "7", and stepping back 4 starts the
            // text at "warn 7".
            Assert.Equal(new[] { "warn 7" }, File.ReadAllLines(path).Select(l => l.Substring(l.LastIndexOf(' ') - 4)).ToArray());

            // A name with no registry key yields a config that is not valid.
            Assert.False(new TraceLogConfig("CommonTestMissing").IsValid);
        }

        [Fact]
        public void TraceLogRotatesAtItsSizeKeepingGenerations()
        {
            // TraceLog expands the %EsmDir% placeholder. The 200-byte limit with 2 generations
            // forces several rotations over ten lines, and "{braces}" checks that braces in a
            // message without arguments are written literally.
            TraceLog log = new TraceLog(@"%EsmDir%\\log\\Rotate.log", TraceLog.Trace, 200, 2);
            for (int i = 0; i < 10; i++)
            {
                Assert.True(log.OutputLog(TraceLog.Error, "{braces} line " + i));
            }
            string dir = Path.Combine(TestEnv.EsmDir, "log");
            // With 2 generations only the live file and one rotated ".1" file remain, however many
            // times the size was exceeded.
            Assert.Equal(new[] { "Rotate.log", "Rotate.log.1" }, Directory.GetFiles(dir, "Rotate.log*").Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.EndsWith("{braces} line 9", File.ReadAllLines(Path.Combine(dir, "Rotate.log")).Last());
            Assert.True(new FileInfo(Path.Combine(dir, "Rotate.log")).Length <= 200);
        }
    }
}
