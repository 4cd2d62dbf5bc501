using System;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// Storage monitoring configuration: the monitor cycle and the S.M.A.R.T. mode of the hard disks.
    /// </summary>
    [System.Serializable()]
    [ManagementEntity(Singleton = true)]
    [StructLayout(LayoutKind.Sequential)]
    public class ESM_StorageConfig
    {
        /// <summary>
        /// Monitor cycle in seconds.
        /// </summary>
        [ManagementProbe]
        public ushort MonitorCycle { get; set; }

        /// <summary>
        /// Smallest monitor cycle SetMonitorCycle accepts.
        /// </summary>
        [ManagementProbe]
        public ushort MonitorCycleMin { get; set; }

        /// <summary>
        /// Largest monitor cycle SetMonitorCycle accepts.
        /// </summary>
        [ManagementProbe]
        public ushort MonitorCycleMax { get; set; }

        /// <summary>
        /// Monitor cycle of a new installation.
        /// </summary>
        [ManagementProbe]
        public ushort MonitorCycleDefault { get; set; }

        /// <summary>
        /// 1: a disk whose S.M.A.R.T. status turns to failing is reported, 0: it is not.
        /// </summary>
        [ManagementProbe]
        public short HardDiskSmartMode { get; set; }

        /// <summary>
        /// Static method that returns the ESM_StorageConfig instance.
        /// </summary>
        [ManagementBind]
        public static ESM_StorageConfig ESMStorageConfGetAction()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageConfig_getAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETCNF);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageConfig_getAction_End---");
                return commonData.StorageConfig;
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageConfig_getAction_End---");
                throw new InstrumentationException();
            }
        }

        /// <summary>
        /// Sets the monitor cycle (10 to 3600 seconds).
        /// </summary>
        /// <returns>0:success 0x0FFFFFFF:failure</returns>
        [ManagementTask]
        public static uint SetMonitorCycle(ushort MonitorCycle)
        {
            return ESMStorageConfSetting(1, MonitorCycle, ESM_StorageCommon.STRG_DEF_MIN_MONITOR_CYCLE, ESM_StorageCommon.STRG_DEF_MAX_MONITOR_CYCLE);
        }

        /// <summary>
        /// Sets the S.M.A.R.T. mode of the hard disks (0:off 1:on).
        /// </summary>
        /// <returns>0:success 0x0FFFFFFF:failure</returns>
        [ManagementTask]
        public static uint SetHardDiskSmartMode(ushort HardDiskSmartMode)
        {
            return ESMStorageConfSetting(2, HardDiskSmartMode, 0, 1);
        }

        /// <summary>
        /// Checks the value against its range, then sets it through ESMStorageCommonSetting.
        /// </summary>
        private static uint ESMStorageConfSetting(ushort type, ushort value, ushort min, ushort max)
        {
            uint rtnStatus = 0x0FFFFFFF;

            try
            {
                StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_STRG);
                if (value < min || value > max)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Setting Failed type[" + type.ToString() + "] value[" + value.ToString() + "]");
                    return rtnStatus;
                }

                if (ESM_StorageCommon.ESMStorageCommonSetting(type, value))
                {
                    rtnStatus = 0;
                }
                return rtnStatus;
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                return rtnStatus;
            }
        }
    }
}
