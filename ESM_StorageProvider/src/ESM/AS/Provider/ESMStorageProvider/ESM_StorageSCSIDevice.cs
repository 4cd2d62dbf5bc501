/*
 * Exposes SCSI devices as WMI instances, one per entry in the SCSI device list of
 * ESM_StorageCommon. Each device refers to its controller through ControllerIndex and to its entry
 * in the list of its kind through DeviceType and DeviceTypeIndex, so these numbers link it to
 * ESM_StorageController and the per-kind classes. Both actions run ESMStorageInitProvaider before
 * fetching the shared instance with the SCSI-list section code; the get action selects one device
 * by Index and the enum action returns the whole list. Any failure is logged and rethrown as a
 * bare InstrumentationException.
 */
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Runtime.InteropServices;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// A SCSI device (disk, tape, CD-ROM or optical memory).
    /// </summary>
    [System.Serializable()]
    [ManagementEntity]
    [StructLayout(LayoutKind.Sequential)]
    public class ESM_StorageSCSIDevice
    {
        /// <summary>
        /// Key of the WMI instance; ESMStorageScsiGetAction looks the device up by this value.
        /// </summary>
        [ManagementKey]
        public ushort Index { get; set; }

        /// <summary>
        /// Peripheral device type (IDEDeviceKeys).
        /// </summary>
        [ManagementProbe]
        public ushort DeviceType { get; set; }

        /// <summary>
        /// Index of the device in the list of its kind (ESM_StorageHardDisk, ESM_StorageCDROM, ...).
        /// </summary>
        [ManagementProbe]
        public ushort DeviceTypeIndex { get; set; }

        /// <summary>
        /// Index of the ESM_StorageController the device is attached to.
        /// </summary>
        [ManagementProbe]
        public ushort ControllerIndex { get; set; }

        /// <summary>
        /// Bus, TargetID and LUN together form the device's SCSI address on its controller.
        /// </summary>
        [ManagementProbe]
        public ushort Bus { get; set; }

        [ManagementProbe]
        public ushort TargetID { get; set; }

        [ManagementProbe]
        public ushort LUN { get; set; }

        [ManagementProbe]
        public string Vendor { get; set; }

        [ManagementProbe]
        public string Model { get; set; }

        [ManagementProbe]
        public string FirmwareRevision { get; set; }

        [ManagementProbe]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Static method that returns the ESM_StorageSCSIDevice instance of an Index.
        /// </summary>
        [ManagementBind]
        public static ESM_StorageSCSIDevice ESMStorageScsiGetAction(ushort index)
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_getAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                // ESM_STRG_SETSCSILIST selects the SCSI device section of the shared data.
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST);

                // Only an index greater than Count is refused here: with 2 devices, index 3 fails
                // at once, while index 2 goes on to the Find below.
                if (commonData.StorageSCSIDeviceList.Count < index)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Index not found");
                    throw new InstrumentationException();
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_getAction_End---");
                // If no device has this Index, Find returns null and the ?? throws.
                return commonData.StorageSCSIDeviceList.Find(ins => ins.Index == index) ?? throw new InstrumentationException();
            }
            catch (Exception ex)
            {
                // The try's own InstrumentationException is caught here as well, so an unknown
                // index is logged both as "Index not found" and with the exception's type name.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_getAction_End---");
                throw new InstrumentationException();
            }
        }

        /// <summary>
        /// Static method that returns every ESM_StorageSCSIDevice instance.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable<ESM_StorageSCSIDevice> ESMStorageScsiEnumAction()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_enumAction_Start---");

                ESM_StorageCommon.ESMStorageInitProvaider();
                ESM_StorageCommon commonData = ESM_StorageCommon.ESMStorageGetInstance((ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_enumAction_End---");
                // The method has no yield, so the list is returned as is and any error from the
                // calls above is raised during this call, inside the try.
                return commonData.StorageSCSIDeviceList;
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_enumAction_End---");
                throw new InstrumentationException();
            }
        }
    }
}
