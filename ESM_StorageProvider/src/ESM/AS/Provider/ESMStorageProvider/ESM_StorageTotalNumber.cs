/*
 * Exposes one WMI instance with no key, made of eight read-only ushort counts that this class
 * never fills itself. The [ManagementBind] method calls ESM_StorageCommon.ESMStorageInitProvaider
 * and then ESM_StorageCommon.ESMStorageGetInstance with the ESM_STRG_SETTOT function type. It
 * hands back that object's StorageTotalNumber as the instance.
 */
using System;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// Number of storage controllers and devices of each kind.
    /// </summary>
    [System.Serializable()]
    [ManagementEntity(Singleton = true)]
    [StructLayout(LayoutKind.Sequential)]
    public class ESM_StorageTotalNumber
    {
        /// <summary>
        /// As [ManagementProbe] members, each count is read-only to WMI clients.
        /// </summary>
        [ManagementProbe]
        public ushort ControllerTotalNumber { get; set; }

        [ManagementProbe]
        public ushort SCSIDeviceTotalNumber { get; set; }

        [ManagementProbe]
        public ushort IDEDeviceTotalNumber { get; set; }

        [ManagementProbe]
        public ushort HardDiskTotalNumber { get; set; }

        [ManagementProbe]
        public ushort CDROMTotalNumber { get; set; }

        [ManagementProbe]
        public ushort TapeTotalNumber { get; set; }

        [ManagementProbe]
        public ushort OpticalMemoryTotalNumber { get; set; }

        [ManagementProbe]
        public ushort MiscTotalNumber { get; set; }

        /// <summary>
        /// Static method that returns the ESM_StorageTotalNumber instance.
        /// </summary>
        [ManagementBind]
        public static ESM_StorageTotalNumber ESMStorageNumGetAction()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageTotalNumber_getAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETTOT);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageTotalNumber_getAction_End---");
                return commonData.StorageTotalNumber;
            }
            catch (Exception ex)
            {
                // Any failure, including one in the init or lookup call, is logged with its type
                // and message. The WMI client then gets only a bare InstrumentationException, so
                // the error log holds the only detail. The end marker is logged on this path too,
                // so start and end entries stay paired.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageTotalNumber_getAction_End---");
                throw new InstrumentationException();
            }
        }
    }
}
