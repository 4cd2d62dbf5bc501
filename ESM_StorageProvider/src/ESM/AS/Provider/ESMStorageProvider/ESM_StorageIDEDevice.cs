using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// An IDE (ATA/ATAPI) device.
    /// </summary>
    [System.Serializable()]
    [ManagementEntity]
    [StructLayout(LayoutKind.Sequential)]
    public class ESM_StorageIDEDevice
    {
        [ManagementKey]
        public ushort Index { get; set; }

        /// <summary>
        /// Device type (IDEDeviceKeys).
        /// </summary>
        [ManagementProbe]
        public ushort DeviceType { get; set; }

        /// <summary>
        /// Index of the device in the list of its kind; for a disk, the ESM_StorageHardDisk Index.
        /// </summary>
        [ManagementProbe]
        public ushort DeviceTypeIndex { get; set; }

        /// <summary>
        /// Index of the ESM_StorageController the device is attached to.
        /// </summary>
        [ManagementProbe]
        public ushort ControllerIndex { get; set; }

        /// <summary>
        /// Channel and position: channel * 2 + device (0:primary master 1:primary slave 2:secondary master ...).
        /// </summary>
        [ManagementProbe]
        public ushort IDEConfiguration { get; set; }

        [ManagementProbe]
        public string Model { get; set; }

        [ManagementProbe]
        public string FirmwareRevision { get; set; }

        [ManagementProbe]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Static method that returns the ESM_StorageIDEDevice instance of an Index.
        /// </summary>
        [ManagementBind]
        public static ESM_StorageIDEDevice ESMStorageIdeGetAction(ushort index)
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_getAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST);

                if (commonData.StorageIDEDeviceList.Count < index)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Index not found");
                    throw new InstrumentationException();
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_getAction_End---");
                return commonData.StorageIDEDeviceList.Find(ins => ins.Index == index) ?? throw new InstrumentationException();
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_getAction_End---");
                throw new InstrumentationException();
            }
        }

        /// <summary>
        /// Static method that returns every ESM_StorageIDEDevice instance.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable<ESM_StorageIDEDevice> ESMStorageIdeEnumAction()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_enumAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_enumAction_End---");
                return commonData.StorageIDEDeviceList;
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_enumAction_End---");
                throw new InstrumentationException();
            }
        }
    }
}
