/*
 * Tests the storage provider against a folder tree laid out like Linux sysfs, which ESM_SYSFS
 * points to, plus a folder of per-disk SMART files. The tree is built once per run, and the test
 * that changes it restores it in a finally block. The tests cover the installed provider's listing
 * and totals, the range checks and saved values of the configuration tasks, and alerts from the
 * monitoring thread. Those alerts are counted as EventID lines in Alert.log.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ESM.AS.Provider.ESMStorageProvider;
using ESM.AS.Provider.ESMStrgFsCommon;
using ESM.AS.Provider.GeneralInformation;
using Microsoft.Win32;
using Wmi;
using Xunit;

namespace ESM.Tests
{
    public class StorageTests
    {
        static readonly string Sys = Path.Combine(TestEnv.EsmDir, "sys");
        static readonly string Smart = Path.Combine(TestEnv.EsmDir, "smart");

        /// <summary>
        /// A sysfs-like folder the WMI stand-in scans: an AHCI host with an SSD (vendor ATA: IDE) and a SAS host with
        /// a disk, a tape and a CD-ROM; the SSD's wear attribute 231 at 100.
        /// </summary>
        public StorageTests()
        {
            TestEnv.Init();
            Environment.SetEnvironmentVariable("ESM_SYSFS", Sys);
            // The tree lives in the shared temporary folder, so only the first instance builds it.
            // The variable above is still set for every instance.
            if (!Directory.Exists(Sys))
            {
                ScsiHost(0, "ahci");
                ScsiHost(1, "mpt3sas");
                Device("0:0:0:0", 0, "ATA", "TESTSSD", "sda");
                Device("1:0:2:0", 0, "SEAGATE", "ST600", "sdb");
                Device("1:0:3:0", 1, "HP", "Ultrium", null);
                Device("1:0:4:0", 5, "TEAC", "DV-28", "sr0");
                Directory.CreateDirectory(Smart);
                File.WriteAllText(Path.Combine(Smart, "sda"), "231=100\n");
            }
        }

        static void ScsiHost(int number, string driver)
        {
            // A host folder whose proc_name names its driver.
            string dir = Path.Combine(Sys, "class", "scsi_host", "host" + number);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "proc_name"), driver);
        }

        static void Device(string hctl, int type, string vendor, string model, string disk)
        {
            // The folder name is host:channel:target:lun, and a null disk leaves an empty block
            // folder, as for the tape. vpd_pg80 follows the SCSI unit serial number page: the
            // fourth byte, 6, is the length of the serial that follows, for example SN0000 for
            // 0:0:0:0.
            string dir = Path.Combine(Sys, "bus", "scsi", "devices", hctl);
            Directory.CreateDirectory(Path.Combine(dir, "block", disk ?? ""));
            File.WriteAllText(Path.Combine(dir, "type"), type.ToString());
            File.WriteAllText(Path.Combine(dir, "vendor"), vendor);
            File.WriteAllText(Path.Combine(dir, "model"), model);
            File.WriteAllText(Path.Combine(dir, "vpd_pg80"), "\0\0\0\x06SN" + hctl.Replace(":", ""));
        }

        static int Reports(uint eventId)
        {
            string log = Path.Combine(TestEnv.EsmDir, "log", "Alert.log");
            // Counts Alert.log lines that carry the ID in lowercase hex, for example 0x400407D0 as
            // 400407d0. A missing log counts as 0.
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l == "EventID    : " + eventId.ToString("x")) : 0;
        }

        static void ServiceMode(int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\CALTETIX\ESMAgent"))
            {
                key.SetValue("InstalledServiceMode", value);
            }
        }

        [Fact]
        public void InstalledProviderListsControllersAndDevicesWithTotalsThatAgree()
        {
            // The installer type is found by name in the provider assembly. Installing it
            // registers the classes that RegisterInstalled then loads, and the finally block
            // uninstalls them.
            Installer installer = (Installer)Activator.CreateInstance(typeof(ESM_StorageConfig).Assembly.GetType("TheInstaller"));
            installer.Install(new Hashtable());
            try
            {
                using (Host host = Wmi.Host.Start(0))
                {
                    host.RegisterInstalled();
                    ManagementObject total = new ManagementObject("ESM_StorageTotalNumber=@");
                    string[] classes = { "Controller", "SCSIDevice", "IDEDevice", "HardDisk", "CDROM", "Tape", "OpticalMemory", "Misc" };
                    // Expected totals from the tree: 2 hosts; 3 SCSI devices on the SAS host; 1
                    // IDE device, the ATA SSD; 2 hard disks, sda and sdb; 1 CD-ROM; and 1 tape.
                    // The next line checks each class's instance count against the same numbers.
                    Assert.Equal(new[] { 2, 3, 1, 2, 1, 1, 0, 0 }, classes.Select(c => Convert.ToInt32(total[c + "TotalNumber"])));
                    Assert.Equal(new[] { 2, 3, 1, 2, 1, 1, 0, 0 }, classes.Select(c => new ManagementClass("ESM_Storage" + c).GetInstances().Count));

                    // Index 1 is the SSD, and its InterfaceTypeIndex leads to its IDE device
                    // record.
                    ManagementObject ssd = new ManagementObject("ESM_StorageHardDisk.Index=1");
                    Assert.Equal((short)InterfaceTypeKeys.IDE, ssd["InterfaceType"]);
                    ManagementObject ide = new ManagementObject("ESM_StorageIDEDevice.Index=" + ssd["InterfaceTypeIndex"]);
                    Assert.Equal(new object[] { "TESTSSD", "SN0000", (ushort)1 }, new[] { ide["Model"], ide["SerialNumber"], ide["ControllerIndex"] });
                    ManagementObject tape = new ManagementObject("ESM_StorageSCSIDevice.Index=" + new ManagementObject("ESM_StorageTape.Index=1")["InterfaceTypeIndex"]);
                    // Controller indexes count from 1, so host0 is controller 1 and host1 is
                    // controller 2. TargetID 3 is the target of 1:0:3:0.
                    Assert.Equal(new object[] { "HP", (ushort)2, (ushort)3 }, new[] { tape["Vendor"], tape["ControllerIndex"], tape["TargetID"] });
                    // Wear attribute 231 at 100 gives SAFE.
                    Assert.Equal((short)LifeSpanKeys.SAFE, new ManagementObject("ESM_StorageLifeSpan.Index=1")["EnduranceRemaining"]);
                }
            }
            finally
            {
                installer.Uninstall(new Hashtable());
            }
        }

        [Fact]
        public void ConfigTasksCheckTheirRangeAndKeepTheValuesInStorageDat()
        {
            using (Wmi.Host.Start(0, typeof(ESM_StorageConfig).Assembly))
            {
                ManagementClass config = new ManagementClass("ESM_StorageConfig");
                // Cycles of 9 and 3601 fall outside the accepted range and return 0x0FFFFFFF,
                // while 3600 is accepted. Smart mode 2 is refused and 0 is accepted.
                Assert.Equal(0x0FFFFFFFu, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)9 }));
                Assert.Equal(0x0FFFFFFFu, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)3601 }));
                Assert.Equal(0u, config.InvokeMethod("SetMonitorCycle", new object[] { (ushort)3600 }));
                Assert.Equal(0x0FFFFFFFu, config.InvokeMethod("SetHardDiskSmartMode", new object[] { (ushort)2 }));
                Assert.Equal(0u, config.InvokeMethod("SetHardDiskSmartMode", new object[] { (ushort)0 }));
                Assert.Equal((ushort)3600, new ManagementObject("ESM_StorageConfig=@")["MonitorCycle"]);

                // Reads the binary data file back to check that both accepted values were saved,
                // not just held in memory.
                using (FileStream file = File.OpenRead(StrgFsConstant.ESM_STRG_DATFILENAME))
                {
                    strgDatfile saved = (strgDatfile)new BinaryFormatter().Deserialize(file);
                    Assert.Equal((ushort)3600, saved.strgConfig.MonitorCycle);
                    Assert.Equal((short)0, saved.strgConfig.HardDiskSmartMode);
                }
                // Leaves smart mode at 1 once the saved 0 has been checked.
                Assert.Equal(0u, config.InvokeMethod("SetHardDiskSmartMode", new object[] { (ushort)1 }));
            }
        }

        [Fact]
        public void MonitoringThreadReportsAddedDiskFailingSmartAndFallingWearOnce()
        {
            using (Wmi.Host.Start(0, typeof(ESM_StorageConfig).Assembly, typeof(ESM_GeneralInformation).Assembly))
            {
                // A one-second cycle; the task accepts 10 seconds at least.
                Assert.True(ESM_StorageCommon.ESMStorageCommonSetting(1, 1));
                Assert.True(ESM_StorageCommon.ESMStorageCommonSetting(2, 1));
                // InstalledServiceMode is 1 while the thread runs and is set to 0 in the finally
                // block.
                ServiceMode(1);
                ManagementClass thread = new ManagementClass("ESM_StorageThread");
                try
                {
                    Assert.Equal(0u, thread.InvokeMethod("StartMonitoringThread", null));
                    // Lets the first cycles finish so the baseline counts already include whatever
                    // the unchanged tree reports.
                    Thread.Sleep(2500);
                    // The three alerts the test expects exactly once each after the changes below.
                    uint[] events = { 0x400407D0, 0x800403E9, 0x4004044D };
                    int[] before = events.Select(Reports).ToArray();

                    // Adds a disk on the SAS host, marks sdb's SMART as failing, and lowers the
                    // SSD's wear from 100 to 40.
                    Device("1:0:5:0", 0, "SEAGATE", "ST900", "sdc");
                    File.WriteAllText(Path.Combine(Smart, "sdb"), "PredictFailure=1\n");
                    File.WriteAllText(Path.Combine(Smart, "sda"), "231=40\n");
                    // Polls every 100 ms, for up to 5 s, until all three counts have moved.
                    for (int wait = 0; wait < 50 && Enumerable.Range(0, 3).Any(i => Reports(events[i]) == before[i]); wait++)
                    {
                        Thread.Sleep(100);
                    }
                    // Further cycles run before the check, so a count above before + 1 would show
                    // an alert repeated on each cycle.
                    Thread.Sleep(2500);
                    Assert.Equal(before.Select(n => n + 1), events.Select(Reports));
                    // Wear at 40 reads as REDUCING.
                    Assert.Equal((short)LifeSpanKeys.REDUCING, new ManagementObject("ESM_StorageLifeSpan.Index=1")["EnduranceRemaining"]);
                }
                finally
                {
                    // Stops the thread, then puts the tree back: removes the sdc folder, deletes
                    // sdb's SMART file and resets sda's wear to 100, because the tree is built
                    // only once per run.
                    Assert.Equal(0u, thread.InvokeMethod("StopMonitoringThread", null));
                    ServiceMode(0);
                    Assert.Equal(0u, new ManagementObject("ESM_StorageThread=@")["ThreadRunning"]);
                    Directory.Delete(Path.Combine(Sys, "bus", "scsi", "devices", "1:0:5:0"), true);
                    File.Delete(Path.Combine(Smart, "sdb"));
                    File.WriteAllText(Path.Combine(Smart, "sda"), "231=100\n");
                }
            }
        }
    }
}
