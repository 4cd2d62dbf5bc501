/*
 * Checks that the file system and storage providers each write to the log file named in their own
 * registry key under the Log key. Both are made to reject a monitor cycle of 9, and then the two
 * files are read.
 */
using System.IO;
using ESM.AS.Provider.ESMFileSystemProvider;
using ESM.AS.Provider.ESMStorageProvider;
using ESM.AS.Provider.ESMStrgFsCommon;
using Microsoft.Win32;
using Xunit;

namespace ESM.Tests
{
    public class StrgFsTests
    {
        private const string LogKey = @"SOFTWARE\CALTETIX\ESMAgent\Log\";

        public StrgFsTests()
        {
            TestEnv.Init();
        }

        /// <summary>
        /// Writes FilePath, LogLevel, MaxLogSize and Generation for one provider and returns the
        /// path, which lies in the shared log folder.
        /// </summary>
        private static string Configure(string name)
        {
            string path = Path.Combine(TestEnv.EsmDir, "log", name + "-configured.log");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogKey + name))
            {
                key.SetValue("FilePath", path);
                key.SetValue("LogLevel", 1);
                key.SetValue("MaxLogSize", 512000);
                key.SetValue("Generation", 2);
            }
            return path;
        }

        [Fact]
        public void EachProviderLogsWhereItsRegistrySettingsSay()
        {
            string fsLog = Configure("FileSystem");
            string strgLog = Configure("Storage");
            try
            {
                ESM_FileSystemConfig.SetMonitorCycle(9);
                ESM_StorageConfig.SetMonitorCycle(9);
                Assert.Contains("Setting Failed MonitorCycle[9]", File.ReadAllText(fsLog));
                // The storage provider's message must not land in the file system's log.
                Assert.DoesNotContain("Setting Failed type[1]", File.ReadAllText(fsLog));
                Assert.Contains("Setting Failed type[1] value[9]", File.ReadAllText(strgLog));
            }
            finally
            {
                // Both keys are removed before ESMStrgFsTraceLog is called with 1 and 2.
                Registry.LocalMachine.DeleteSubKeyTree(LogKey + "FileSystem");
                Registry.LocalMachine.DeleteSubKeyTree(LogKey + "Storage");
                StrgFsCommon.ESMStrgFsTraceLog(1);
                StrgFsCommon.ESMStrgFsTraceLog(2);
            }
        }
    }
}
