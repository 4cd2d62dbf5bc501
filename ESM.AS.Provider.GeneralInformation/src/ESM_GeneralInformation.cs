using System;
using System.Globalization;
using System.Management.Instrumentation;
using Microsoft.Win32;

[assembly: WmiConfiguration(@"root\ESMPRO\AS",
    HostingModel = ManagementHostingModel.NetworkService)]

namespace ESM.AS.Provider.GeneralInformation
{
    /// <summary>
    /// General information of the agent, read by the monitors as ESM_GeneralInformation=@.
    /// </summary>
    [ManagementEntity(Singleton = true)]
    public class ESM_GeneralInformation
    {
        /// <summary>
        /// Registry key of the agent.
        /// </summary>
        private const string regKeyName = @"SOFTWARE\CALTETIX\ESMAgent";

        /// <summary>
        /// Value that the ESMCommonService installer sets to 1 and removes on uninstall.
        /// </summary>
        private const string regValueServiceMode = "InstalledServiceMode";

        /// <summary>
        /// Held while the key is open: Mono's registry loses values when threads share a key.
        /// </summary>
        private static readonly object registryLock = new object();

        static ESM_GeneralInformation instance = new ESM_GeneralInformation();

        /// <summary>
        /// True when the agent is installed in service mode, that is, ESMCommonService starts the monitor threads.
        /// </summary>
        [ManagementProbe]
        public bool InstalledServiceMode
        {
            get
            {
                lock (registryLock)
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKeyName))
                {
                    // A missing key or value means the service installer has not run.
                    object value = (key == null) ? null : key.GetValue(regValueServiceMode);
                    return value != null && Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
                }
            }
        }

        [ManagementBind]
        public static ESM_GeneralInformation GetInstance()
        {
            return instance;
        }
    }
}
