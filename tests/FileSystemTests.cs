/*
 * Tests the file system provider through a WMI host. It covers what the installed provider lists,
 * how threshold and cycle settings are validated and stored in the binary data file, and how the
 * monitoring thread sets the free space status and raises an alert. Root selects the "/" instance,
 * and DataFile deserializes the provider's data file so settings can be checked after the host is
 * gone. The return value 0x0FFFFFFF means a setting was refused.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ESM.AS.Provider.ESMFileSystemProvider;
using ESM.AS.Provider.ESMStrgFsCommon;
using ESM.AS.Provider.GeneralInformation;
using ESM.AS.Service.ESMCommonService.ServiceMain;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class FileSystemTests
    {
        public FileSystemTests()
        {
            TestEnv.Init();
        }

        /// <summary>The root file system as the provider lists it.</summary>
        private static ManagementObject Root()
        {
            // Single throws if "/" is missing or listed more than once.
            return new ManagementClass("ESM_FileSystem").GetInstances().Cast<ManagementObject>().Single(fs => (string)fs["DeviceID"] == "/");
        }

        private static fsDatfile DataFile()
        {
            // The data file holds one fsDatfile object graph written with BinaryFormatter, so it
            // is read back the same way.
            using (FileStream file = File.OpenRead(StrgFsConstant.ESM_FS_DATFILENAME))
            {
                return (fsDatfile)new BinaryFormatter().Deserialize(file);
            }
        }

        [Fact]
        public void InstalledProviderListsFileSystemsWithCapacityAndThresholds()
        {
            ESM.AS.Provider.ESMFileSystemProvider.TheInstaller installer = new ESM.AS.Provider.ESMFileSystemProvider.TheInstaller();
            installer.Install(new Hashtable());
            try
            {
                // Only the general information assembly is passed to Host.Start; the file system
                // classes are expected through RegisterInstalled after Install.
                using (Host host = Host.Start(0, typeof(ESM_GeneralInformation).Assembly))
                {
                    host.RegisterInstalled();
                    // Total size in bytes shifted right by 20 gives MiB: 68719476736 bytes becomes
                    // 65536.
                    uint capacity = (uint)(new DriveInfo("/").TotalSize >> 20);
                    ManagementObject root = Root();
                    Assert.Equal(capacity, root["FileSystemSize"]);
                    // Defaults are 10% and 1% of capacity, truncated by the uint cast, so 65536
                    // gives 6553 and 655.
                    Assert.Equal((uint)(capacity * 0.1), root["WarningThresholdDefault"]);
                    Assert.Equal((uint)(capacity * 0.01), root["FatalThresholdDefault"]);
                    Assert.Equal((ushort)new ManagementClass("ESM_FileSystem").GetInstances().Count, new ManagementObject("ESM_FileSystemTotalNumber=@")["FileSystemTotalNumber"]);
                    Assert.Equal((ushort)3600, new ManagementObject("ESM_FileSystemConfig=@")["MonitorCycleMax"]);
                }
            }
            finally
            {
                // Uninstall runs in finally, so a failed assertion does not leave the provider
                // installed.
                installer.Uninstall(new Hashtable());
            }
        }

        [Fact]
        public void SettingsAreCheckedAndKeptInTheDataFile()
        {
            using (Host.Start(0, typeof(ESM_GeneralInformation).Assembly, typeof(ESM_FileSystem).Assembly))
            {
                ManagementObject root = Root();
                object index = root["Index"];
                uint capacity = (uint)root["FileSystemSize"];
                ManagementClass fileSystem = new ManagementClass("ESM_FileSystem");
                ManagementClass config = new ManagementClass("ESM_FileSystemConfig");
                // A warning threshold of 0 and a fatal threshold one above capacity are both
                // refused, while 5 is accepted.
                Assert.Equal(0x0FFFFFFFu, fileSystem.InvokeMethod("SetWarningThreshold", new object[] { index, 0u }));
                Assert.Equal(0x0FFFFFFFu, fileSystem.InvokeMethod("SetFatalThreshold", new object[] { index, capacity + 1 }));
                Assert.Equal(0u, fileSystem.InvokeMethod("SetFatalThreshold", new object[] { index, 5u }));
                // Cycles of 9 and 3601 are refused and 3600 is accepted.
                Assert.Equal(0x0FFFFFFFu, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)9 }));
                Assert.Equal(0x0FFFFFFFu, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)3601 }));
                Assert.Equal(0u, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)3600 }));
                // A fresh Root read returns the stored fatal threshold rather than a cached one.
                Assert.Equal(5u, Root()["FatalThreshold"]);
            }

            // The host is disposed here, so these values come from the data file alone.
            fsDatfile saved = DataFile();
            Assert.Equal((ushort)3600, saved.fsConfig.MonitorCycle);
            Assert.Equal(5u, saved.fsList.Single(fs => fs.DeviceID == "/").FatalThreshold);
        }

        [Fact]
        public void ServiceThreadRaisesTheFreeSpaceWarningUntilStopped()
        {
            ProjectInstaller service = new ProjectInstaller();
            using (Host.Start(0, typeof(ESM_GeneralInformation).Assembly, typeof(ESM_FileSystem).Assembly))
            {
                ManagementObject root = Root();
                // Setting the warning threshold to the full size puts any free space below it.
                Assert.Equal(0u, new ManagementClass("ESM_FileSystem").InvokeMethod("SetWarningThreshold", new object[] { root["Index"], root["FileSystemSize"] }));
                Assert.Equal(0u, new ManagementClass("ESM_FileSystemConfig").InvokeMethod("SetMonitorCycle", new object[] { (ushort)10 }));
                service.Install(new Hashtable());
                ManagementClass thread = new ManagementClass("ESM_FileSystemThread");
                try
                {
                    Assert.Equal(0u, thread.InvokeMethod("StartMonitoringThread", null));
                    // The thread's first scan finds the free space below the warning threshold.
                    for (int wait = 0; wait < 100 && ((short)Root()["FreeSpaceStatus"] != 2 || DataFile().fsList.Single(fs => fs.DeviceID == "/").FreeSpaceStatus != 2); wait++)
                    {
                        Thread.Sleep(200);
                    }
                    Assert.Equal((short)2, Root()["FreeSpaceStatus"]);
                    Assert.Equal((short)2, DataFile().fsList.Single(fs => fs.DeviceID == "/").FreeSpaceStatus);
                    Assert.Contains("TrapName   : File System Free Space Warning", File.ReadAllText(Path.Combine(TestEnv.EsmDir, "log", "Alert.log")));
                }
                finally
                {
                    Assert.Equal(0u, thread.InvokeMethod("StopMonitoringThread", null));
                    // ThreadRunning is checked after the thread stops and again after the service
                    // installer is removed; both must read 0.
                    Assert.Equal(0u, new ManagementObject("ESM_FileSystemThread=@")["ThreadRunning"]);
                    service.Uninstall(new Hashtable());
                    Assert.Equal(0u, new ManagementObject("ESM_FileSystemThread=@")["ThreadRunning"]);
                }
            }
        }
    }
}
