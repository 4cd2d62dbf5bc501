/*
 * Runs one FallbackMonitor pass over a raw SMBIOS table read from the file named by the
 * ESM_SMBIOS_TABLE environment variable. The test checks the result code and the ESMCommonService
 * events that the pass adds. Table builds the bytes. RunCheck writes them, or leaves no file at
 * all, and returns only the events logged after the pass began, each formatted as "hex
 * ID:replacement strings".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ESM.AS.Service.ESMCommonService.Fallback;
using Xunit;

namespace ESM.Tests
{
    public class FallbackTests
    {
        public FallbackTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// A raw SMBIOS table with two processors (type 4) and two memory devices (type 17, banks "BANK 0" and
        /// "BANK 1"); the second of each has the given status and memory error handle.
        /// </summary>
        private static byte[] Table(byte cpuStatus, ushort errorHandle)
        {
            List<byte> table = new List<byte>();
            foreach (byte status in new byte[] { 0x41, cpuStatus })
            {
                byte[] cpu = new byte[0x2A];
                // Each processor structure is 0x2A bytes with its status at offset 0x18, followed
                // by two zero bytes for its empty string set.
                cpu[0] = 4; cpu[1] = 0x2A; cpu[0x18] = status;
                table.AddRange(cpu);
                table.AddRange(new byte[2]);
            }
            for (int i = 0; i < 2; i++)
            {
                ushort handle = i == 0 ? (ushort)0xFFFE : errorHandle;
                byte[] memory = new byte[0x22];
                // Bytes 6 and 7 hold the handle low byte first, so 0x0030 is stored as 0x30, 0x00.
                memory[0] = 17; memory[1] = 0x22; memory[6] = (byte)handle; memory[7] = (byte)(handle >> 8); memory[0x11] = 1;
                table.AddRange(memory);
                // The two nulls end the bank string and then the structure's string set.
                table.AddRange(Encoding.ASCII.GetBytes("BANK " + i + "\0\0"));
            }
            // A type 127 structure ends the table.
            table.AddRange(new byte[] { 127, 4, 0xFF, 0xFF, 0, 0 });
            return table.ToArray();
        }

        private static string[] RunCheck(byte[] table, uint expectedResult)
        {
            string file = Path.Combine(TestEnv.EsmDir, "DMI");
            // The file is deleted first, so a null table leaves no file for the monitor to read.
            File.Delete(file);
            if (table != null)
            {
                File.WriteAllBytes(file, table);
            }
            Environment.SetEnvironmentVariable("ESM_SMBIOS_TABLE", file);
            // Counting entries first lets the caller skip events left by earlier tests.
            int before = TestEnv.Events("ESMCommonService").Length;

            Assert.Equal(expectedResult, new FallbackMonitor().Monitoring());
            return TestEnv.Events("ESMCommonService").Skip(before)
                .Select(e => e.InstanceId.ToString("X") + ":" + string.Join(",", e.ReplacementStrings)).ToArray();
        }

        [Fact]
        public void DisabledCpuAndMemoryWithErrorHandleAreReported()
        {
            // Only the second processor and the second memory device are reported; the first of
            // each keeps its healthy values.
            Assert.Equal(new[] { "80000A01:2", "80000A02:BANK 1,2" }, RunCheck(Table(0x43, 0x0030), 0));
        }

        [Fact]
        public void HealthyEntriesReportNothing()
        {
            Assert.Empty(RunCheck(Table(0x41, 0xFFFF), 0));
        }

        [Fact]
        public void NoSmbiosDataFailsBothChecks()
        {
            // With no table file the pass returns 3 and adds no events, and the monitor's log
            // records a count of 0.
            Assert.Empty(RunCheck(null, 3));
            Assert.Contains("SMBIOS count 0.", File.ReadAllText(Path.Combine(TestEnv.EsmDir, "log", "FallbackMonitor.log")));
        }
    }
}
