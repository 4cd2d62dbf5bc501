/*
 * Drives the common service's start and stop against an ESMCommon.xml that each test writes, then
 * checks the lines it adds to its log. Start calls each listed class's start method through the
 * WMI host and logs every failure up to MaxErrorCount, and stop calls the stop methods. An invalid
 * file starts no class at all.
 */
using System.IO;
using System.Text.RegularExpressions;
using ESM.AS.Provider.GeneralInformation;
using ESM.AS.Provider.Memory;
using ESM.AS.Service.ESMCommonService.ServiceMain;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Declares ESM_PhysicalMemory with its start and stop methods and a MaxErrorCount of 2,
        /// and is used in both tests.
        /// </summary>
        private const string MemoryClass = "<Class><ClassName>ESM_PhysicalMemory</ClassName><StartMethodName>StartMonitoringThread</StartMethodName>"
            + "<StopMethodName>StopMonitoringThread</StopMethodName><MaxErrorCount>2</MaxErrorCount></Class>";

        public ServiceTests()
        {
            TestEnv.Init();
        }

        /// <summary>The service with its start and stop callable from the test.</summary>
        private class TestService : ESMCommonService
        {
            /// <summary>
            /// Joining StartThread lets the start calls finish before OnStop runs, so the log holds
            /// the start lines before the stop lines.
            /// </summary>
            internal void Run()
            {
                OnStart(null);
                StartThread.Join();
                OnStop();
            }
        }

        /// <summary>Starts and stops the service with the given ESMCommon.xml; returns what it logged.</summary>
        private static string RunService(string xml)
        {
            File.WriteAllText(Path.Combine(TestEnv.EsmDir, "bin", "ESMCommon.xml"), xml);
            string log = Path.Combine(TestEnv.EsmDir, "log", "ESMCommonService.log");
            // The log file is shared across tests, so only the text appended after this offset is
            // returned.
            int before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            new TestService().Run();
            return File.ReadAllText(log).Substring(before);
        }

        [Fact]
        public void StartCallsStartMethodsThroughWmiRetryingFailuresAndStopCallsStopMethods()
        {
            using (Host.Start(0, typeof(ESM_PhysicalMemory).Assembly, typeof(ESM_GeneralInformation).Assembly))
            {
                string log = RunService("<ESMCommon><StartFallback>0</StartFallback><Provider>" + MemoryClass
                    + "<Class><ClassName>ESM_GeneralInformation</ClassName><StartMethodName>Start</StartMethodName>"
                    + "<StopMethodName>Stop</StopMethodName><MaxErrorCount>3</MaxErrorCount></Class></Provider></ESMCommon>");

                Assert.Contains("ESM_PhysicalMemory.StartMonitoringThread returned 0.", log);
                // With MaxErrorCount 3, the failing start is tried three times, each failure is
                // logged, and a summary line follows. The memory class still starts and stops.
                Assert.Equal(3, Regex.Matches(log, @"ESM_GeneralInformation\.Start failed\.").Count);
                Assert.Contains("ESM_GeneralInformation.Start failed 3 times.", log);
                Assert.Contains("ESM_PhysicalMemory.StopMonitoringThread returned 0.", log);
            }
        }

        /// <summary>
        /// The first file has no Provider element. The second gives one class a non-numeric
        /// MaxErrorCount, and the whole file is rejected, so even the valid memory class is not
        /// started.
        /// </summary>
        [Theory]
        [InlineData("<ESMCommon><StartFallback>0</StartFallback></ESMCommon>")]
        [InlineData("<ESMCommon><StartFallback>0</StartFallback><Provider>" + MemoryClass + "<Class><ClassName>ESM_PageFile</ClassName>"
            + "<StartMethodName>A</StartMethodName><StopMethodName>B</StopMethodName><MaxErrorCount>x</MaxErrorCount></Class></Provider></ESMCommon>")]
        public void InvalidSettingsAreLoggedAndStartNothing(string xml)
        {
            string log = RunService(xml);

            Assert.Contains("ESMCommon.xml is invalid. No provider class is started.", log);
            Assert.DoesNotContain("StartMonitoringThread", log);
        }
    }
}
