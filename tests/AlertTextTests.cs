/*
 * Calls each of three private alert-table readers by reflection and compares how many events they
 * return. Readers and Files are paired by index, so both arrays must keep the same length and
 * order. One test requires a nonzero count that is equal under LCID 1033 and 1041. The other
 * requires that a copy with XML comments inserted before every Key and DetailInfo element gives
 * the same count.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using ESM.AS.Provider.Cpu;
using ESM.AS.Provider.Memory;
using ESM.AS.Service.ESMCommonService.Fallback;
using Xunit;

namespace ESM.Tests
{
    public class AlertTextTests
    {
        public AlertTextTests()
        {
            // xUnit builds a new instance of the class for every test, so TestEnv.Init runs before
            // each one.
            TestEnv.Init();
        }

        static readonly Type[] Readers = {
            typeof(ESM_Processor).Assembly.GetType("ESM.AS.Provider.Cpu.CpuAlert"),
            typeof(ESM_PhysicalMemory).Assembly.GetType("ESM.AS.Provider.Memory.MemoryAlert"),
            typeof(FallbackMonitor).Assembly.GetType("ESM.AS.Service.ESMCommonService.Fallback.AlertTableReader"),
        };
        static readonly string[] Files = { "CpuEvent.xml", "ESMMemEvt.xml", "ESMFallbackEvent.xml" };

        /// <summary>How many events the reader keeps from the file on a system of the given LCID.</summary>
        static int Count(Type reader, string path, int lcid)
        {
            MethodInfo method = reader.GetMethod("GetAlertEventList", BindingFlags.Static | BindingFlags.NonPublic);
            return ((ICollection)method.Invoke(null, new object[] { path, lcid })).Count;
        }

        [Fact]
        public void JapaneseSystemsGetEveryEventThatOthersGet()
        {
            for (int i = 0; i < Readers.Length; i++)
            {
                // The path still holds the unexpanded %EsmDir% and backslashes, so the NotEqual
                // check only passes if the reader resolves it itself; the second test passes an
                // already-resolved path.
                string path = @"%EsmDir%\bin\" + Files[i];
                Assert.NotEqual(0, Count(Readers[i], path, 1033));
                Assert.Equal(Count(Readers[i], path, 1033), Count(Readers[i], path, 1041));
            }
        }

        [Fact]
        public void CommentsInsideAnEventAreSkipped()
        {
            for (int i = 0; i < Readers.Length; i++)
            {
                string path = Path.Combine(TestEnv.EsmDir, "bin", Files[i]);
                string commented = Path.Combine(TestEnv.EsmDir, "commented-" + Files[i]);
                File.WriteAllText(commented, File.ReadAllText(path).Replace("<Key>", "<!-- key --><Key>").Replace("<DetailInfo>", "<!-- text --><DetailInfo>"));
                Assert.Equal(Count(Readers[i], path, 1033), Count(Readers[i], commented, 1033));
            }
        }
    }
}
