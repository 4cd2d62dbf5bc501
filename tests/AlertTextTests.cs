using System;
using System.Collections;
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
            TestEnv.Init();
        }

        /// <summary>Reads the event file as the reader does on a system of the given LCID and checks that
        /// Japanese (1041) keeps every event that English (1033) has.</summary>
        static void AssertJapaneseKeepsEveryEvent(Type reader, string file)
        {
            MethodInfo method = reader.GetMethod("GetAlertEventList", BindingFlags.Static | BindingFlags.NonPublic);
            Func<int, int> count = lcid => ((ICollection)method.Invoke(null, new object[] { @"%EsmDir%\bin\" + file, lcid })).Count;
            Assert.NotEqual(0, count(1033));
            Assert.Equal(count(1033), count(1041));
        }

        [Fact]
        public void JapaneseSystemsGetEveryEventThatOthersGet()
        {
            AssertJapaneseKeepsEveryEvent(typeof(ESM_Processor).Assembly.GetType("ESM.AS.Provider.Cpu.CpuAlert"), "CpuEvent.xml");
            AssertJapaneseKeepsEveryEvent(typeof(ESM_PhysicalMemory).Assembly.GetType("ESM.AS.Provider.Memory.MemoryAlert"), "ESMMemEvt.xml");
            AssertJapaneseKeepsEveryEvent(typeof(FallbackMonitor).Assembly.GetType("ESM.AS.Service.ESMCommonService.Fallback.AlertTableReader"), "ESMFallbackEvent.xml");
        }
    }
}
