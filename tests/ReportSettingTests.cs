/*
 * Tests ESM_ReportSetting through a WMI host. Create and Delete add and remove destinations kept
 * as registry subkeys under the agent's ESM_ReportSetting key, and Put writes properties that Get
 * reads back. The constructor starts a host for each test and Dispose stops it. Each test uses its
 * own destination prefix, and Destinations filters by that prefix so entries from other tests are
 * ignored.
 */
using System;
using System.Linq;
using System.Management;
using ESM.AS.Provider.ReportSetting;
using Microsoft.Win32;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    /// <summary>Part 006 through the WMI host: report destinations kept under the agent's registry key.</summary>
    public class ReportSettingTests : IDisposable
    {
        const string Key = @"SOFTWARE\CALTETIX\ESMAgent\ESM_ReportSetting\";
        readonly Host host;
        readonly ManagementClass reportSetting = new ManagementClass("ESM_ReportSetting");

        public ReportSettingTests()
        {
            TestEnv.Init();
            host = Host.Start(0, typeof(ESM_ReportSetting).Assembly);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        string[] Destinations(string prefix)
        {
            return reportSetting.GetInstances().Cast<ManagementBaseObject>().Select(o => (string)o["DestinationGUID"]).Where(g => g.StartsWith(prefix)).ToArray();
        }

        [Fact]
        public void CreateListsDestinationsWithDefaultsAndDeleteRemovesOne()
        {
            reportSetting.InvokeMethod("Create", new object[] { "list-a" });
            reportSetting.InvokeMethod("Create", new object[] { "list-b" });
            Assert.Equal(new[] { "list-a", "list-b" }, Destinations("list-"));

            ManagementObject a = new ManagementObject("ESM_ReportSetting.DestinationGUID=\"list-a\"");
            // The default SourceGUID is expected to equal this machine's UUID from
            // Win32_ComputerSystemProduct.
            object uuid = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct").Get().Cast<ManagementBaseObject>().Single()["UUID"];
            // New destinations start with null address and URI, port -1, flag false, interval 0
            // and suppression 600.
            Assert.Equal(new object[] { null, -1, null, false, new DateTime(1900, 1, 1), 0u, 600u, uuid },
                new[] { a["IPAddress"], a["Port"], a["DestinationURI"], a["ReportFlag"], a["LastSubscriptionTime"], a["SubscriptionInterval"], a["AlertSuppressionTime"], a["SourceGUID"] });

            reportSetting.InvokeMethod("Delete", new object[] { "list-b" });
            Assert.Equal(new[] { "list-a" }, Destinations("list-"));
            // Delete also removes the destination's registry subkey, not just the WMI instance.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Key + "list-b"));
        }

        [Fact]
        public void SetIsReadBackFromTheRegistryAndANewSubscriptionTimeRaisesReportFlag()
        {
            reportSetting.InvokeMethod("Create", new object[] { "set-a" });
            ManagementObject a = new ManagementObject("ESM_ReportSetting.DestinationGUID=\"set-a\"");
            a["IPAddress"] = "192.0.2.10";
            a["Port"] = 8443;
            a["DestinationURI"] = "https://example.invalid/report";
            a["SubscriptionInterval"] = 300u;
            a["AlertSuppressionTime"] = 60u;
            a.Put();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key + "set-a"))
            {
                // The registry holds the numbers as int, so 300u reads back as 300; ReportFlag
                // stays 0 after this first Put.
                Assert.Equal(new object[] { "192.0.2.10", 8443, "https://example.invalid/report", 300, 60, 0 },
                    new[] { "IPAddress", "Port", "DestinationURI", "SubscriptionInterval", "AlertSuppressionTime", "ReportFlag" }.Select(n => key.GetValue(n)));
            }

            a["LastSubscriptionTime"] = new DateTime(2024, 5, 1, 12, 0, 0);
            // Writing LastSubscriptionTime turns ReportFlag on, and an empty IPAddress reads back
            // as null while the other values are kept.
            a["IPAddress"] = "";
            a.Put();
            // Get reloads the instance, so the assertions see the stored values, not the local
            // edits.
            a.Get();
            Assert.Equal(new object[] { new DateTime(2024, 5, 1, 12, 0, 0), true, null, 8443, 300u },
                new[] { a["LastSubscriptionTime"], a["ReportFlag"], a["IPAddress"], a["Port"], a["SubscriptionInterval"] });

            // A zone west of UTC whose offset has minutes (-02:30 in May).
            Environment.SetEnvironmentVariable("TZ", "America/St_Johns");
            // ClearCachedData makes TimeZoneInfo.Local pick up the changed TZ value.
            TimeZoneInfo.ClearCachedData();
            try
            {
                a["LastSubscriptionTime"] = new DateTime(2024, 5, 2, 12, 0, 0);
                a.Put();
                a.Get();
                // The stored time must come back as the same local time even with a minute-level
                // offset.
                Assert.Equal(new DateTime(2024, 5, 2, 12, 0, 0), a["LastSubscriptionTime"]);
            }
            finally
            {
                // TZ and the time zone cache are restored even if the assertion fails, so later
                // tests run in the usual zone.
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
