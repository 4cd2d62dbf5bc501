/*
 * Takes a fresh reading of the storage devices and stores it in storageInstance, in place of the
 * previous lists. It then compares this reading with the stored totals and the previous lists and
 * reports what changed. ESMStorageGetInfo supplies the new lists, and their counts are checked
 * against storageInstance.StorageTotalNumber. When any count differs, the shared memory is torn
 * down, the totals are reset and the shared memory is built again before it is written. In
 * serviceMode the earlier lists are kept aside first, so that SMART status and SSD endurance
 * levels can be paired with each disk's earlier values by serial number and reported through
 * StrgFsCommon.ESMStrgFsReporting, using message text from rm.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Resources;
using System.Management.Instrumentation;
using ESM.AS.Utility.ESMLogSetup;
using ESM.AS.Utility;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// ESMストレージ共通制御を行うクラスです。
    /// </summary>
    public partial class ESM_StorageCommon
    {
        #region 情報判定メソッド
        #region ESMStorageInfoJudge
        
        /// <summary>
        /// ESMストレージ情報を取得し、情報クラスを作成する。
        /// </summary>
        private static void ESMStorageInfoJudge()
        {
            //ローカル変数宣言
            List<ESM_StorageController> ctrlList = null;
            // The SCSI and IDE device lists are needed beyond listing devices: the SMART and
            // endurance checks use them to link a disk record to its serial number.
            List<ESM_StorageSCSIDevice> scsiList = null;
            List<ESM_StorageIDEDevice> ideList = null;

            List<ESM_StorageHardDisk> hddList = null;
            List<ESM_StorageCDROM> cdList = null;
            List<ESM_StorageTape> tapeList = null;
            List<ESM_StorageOpticalMemory> optMemList = null;
            List<ESM_StorageMisc> miscList = null;
            List<ESM_StorageLifeSpan> lifeList = null;
            // The four bak lists stay null unless serviceMode is set; the null checks in front of
            // the SMART and endurance sections depend on that to skip both sections.
            List<ESM_StorageHardDisk> bakHddList = null;
            List<ESM_StorageSCSIDevice> bakScsiList = null;
            List<ESM_StorageIDEDevice> bakIdeList = null;
            List<ESM_StorageLifeSpan> bakLifeList = null;

            try
            {
                // The entry marker pairs with the exit marker at the end of the try block; the
                // exit marker is written only when the whole method succeeds.
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
                #region [初期化処理]
                //初期化処理を行う。
                try
                {
                    //ストレージコントローラ情報を保管するリストを作成する。
                    ctrlList = new List<ESM_StorageController>();
                }
                catch (Exception ex)
                {
                    // Each allocation failure is logged with the list type and then rethrown as
                    // its base exception; the outer catch then replaces it with a generic failure.
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageController>()]");
                    throw ex.GetBaseException();
                }
                try
                {
                    //ストレージのSCSIデバイス情報を保管するリストを作成する。
                    scsiList = new List<ESM_StorageSCSIDevice>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageSCSIDevice>()]");
                    throw ex.GetBaseException();
                }
                try
                {
                    //ストレージのIDEデバイス情報を保管するリストを作成する。
                    ideList = new List<ESM_StorageIDEDevice>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageIDEDevice>()]");
                    throw ex.GetBaseException();
                }

                #endregion

                #region [ストレージデバイス情報を保管]
                //ストレージのハードディスク情報を保管するリストを作成する。
                try
                {
                    // ESMStorageGetInfo takes every list as an out argument, so the lists it
                    // assigns replace the ones created in these blocks.
                    hddList = new List<ESM_StorageHardDisk>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageHardDisk>()]");
                    throw ex.GetBaseException();
                }
                //ストレージのCDROM情報を保管するリストを作成する。
                try
                {
                    cdList = new List<ESM_StorageCDROM>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageCDROM>()]");
                    throw ex.GetBaseException();
                }
                //ストレージのテープ情報を保管するリストを作成する。
                try
                {
                    tapeList = new List<ESM_StorageTape>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageTape>()]");
                    throw ex.GetBaseException();
                }
                //ストレージの光磁気記憶装置情報を保管するリストを作成する。
                try
                {
                    optMemList = new List<ESM_StorageOpticalMemory>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageOpticalMemory>()]");
                    throw ex.GetBaseException();
                }
                //ストレージのその他記憶装置情報を保管するリストを作成する。
                try
                {
                    miscList = new List<ESM_StorageMisc>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageMisc>()]");
                    throw ex.GetBaseException();
                }
                //ストレージのSSDデバイス寿命情報を保管するリストを作成する。
                try
                {
                    lifeList = new List<ESM_StorageLifeSpan>();
                }
                catch (Exception ex)
                {
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageLifeSpan>()]");
                    throw ex.GetBaseException();
                }

                #endregion

                //情報取得サブ処理を呼び出す。
                ESMStorageGetInfo(out ctrlList, out scsiList, out ideList, out hddList, out cdList, out tapeList, out optMemList, out miscList, out lifeList);

                // Set when any of the eight device counts differs from the stored totals. The
                // lifespan count is left out here, so a lifespan-only change rebuilds shared
                // memory but does not send a configuration-change report.
                bool configChangeFlg = false;

                // コンフィグチェンジチェック
                if (ctrlList.Count != storageInstance.StorageTotalNumber.ControllerTotalNumber)
                {
                    // Logs the old and the new count, for example "Count-Change.Controller
                    // Value:2->3" when one controller appears.
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.Controller Value:" + storageInstance.StorageTotalNumber.ControllerTotalNumber + "->" + ctrlList.Count);
                    configChangeFlg = true;
                }
                if (scsiList.Count != storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.SCSIDevice Value:" + storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber + "->" + scsiList.Count);
                    configChangeFlg = true;
                }
                if (ideList.Count != storageInstance.StorageTotalNumber.IDEDeviceTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.IDEDevice Value:" + storageInstance.StorageTotalNumber.IDEDeviceTotalNumber + "->" + ideList.Count);
                    configChangeFlg = true;
                }
                if (hddList.Count != storageInstance.StorageTotalNumber.HardDiskTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.HardDisk Value:" + storageInstance.StorageTotalNumber.HardDiskTotalNumber + "->" + hddList.Count);
                    configChangeFlg = true;
                }
                if (cdList.Count != storageInstance.StorageTotalNumber.CDROMTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.CDROM Value:" + storageInstance.StorageTotalNumber.CDROMTotalNumber + "->" + cdList.Count);
                    configChangeFlg = true;
                }
                if (tapeList.Count != storageInstance.StorageTotalNumber.TapeTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.Tape Value:" + storageInstance.StorageTotalNumber.TapeTotalNumber + "->" + tapeList.Count);
                    configChangeFlg = true;
                }
                if (optMemList.Count != storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.OpticalMemory Value:" + storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber + "->" + optMemList.Count);
                    configChangeFlg = true;
                }
                if (miscList.Count != storageInstance.StorageTotalNumber.MiscTotalNumber)
                {
                    StrgFsCommon.ESMStrgFsOutputInfoLog("Count-Change.Misc Value:" + storageInstance.StorageTotalNumber.MiscTotalNumber + "->" + miscList.Count);
                    configChangeFlg = true;
                }

                // 前回の情報をバックアップ
                if (serviceMode)
                {
                    // These hold references to the lists from the previous reading, captured
                    // before the stored lists are replaced below.
                    bakHddList = storageInstance.StorageHardDiskList;
                    bakScsiList = storageInstance.StorageSCSIDeviceList;
                    bakIdeList = storageInstance.StorageIDEDeviceList;
                    bakLifeList = storageInstance.StorageLifeList;
                }
                // These assignments must come after the previous lists are saved into bakHddList,
                // bakScsiList, bakIdeList and bakLifeList. If they ran first, the SMART and endurance
                // checks would compare the new reading against itself and never see a change.
                storageInstance.StorageControllerList = ctrlList;
                // Every stored list is replaced, even when no count changed, so the shared-memory
                // write below always works from this reading.
                storageInstance.StorageSCSIDeviceList = scsiList;
                storageInstance.StorageIDEDeviceList = ideList;
                storageInstance.StorageHardDiskList = hddList;
                storageInstance.StorageCDROMList = cdList;
                storageInstance.StorageTapeList = tapeList;
                storageInstance.StorageOpticalMemoryList = optMemList;
                storageInstance.StorageMiscList = miscList;
                storageInstance.StorageLifeList = lifeList;

                // The shared memory is destroyed, the totals are recomputed and the shared memory
                // is initialised again, in that order. This happens when a device count or the
                // lifespan entry count differs from the stored value.
                if (configChangeFlg || lifeList.Count != storageInstance.LifeTotalNumber)
                {
                    ESMStorageSharedMemoryDestroy();
                    ESMStorageSetTotalNumber();
                    ESMStorageSharedMemoryInit();
                }

                // 共有メモリに書き込み
                ESMStorageSharedMemorySet(34815);

                #region [機種構成変更時の処理]

                //機種構成変更時の処理を行う。
                if (serviceMode && configChangeFlg)
                {
                    // The configuration-change report is sent only in serviceMode and only for a
                    // device-count change. It carries no parameters, so strParam is an empty
                    // array.
                    StrgFsCommon.ESMStrgFsOutputDebugLog("Report_ConfigChange");
                    object[] strParam = null;
                    strParam = new object[0];
                    StrgFsCommon.ESMStrgFsReporting(rm.GetString("STRG_TRAPNAME_CONFIGURATION_CHANGE"), 1074005968,
                        "ESMStorageService", "Storage HD Unit", rm.GetString("STRG_EVENTMESS_CONFIGURATION_CHANGE"), rm.GetString("STRG_DEALMETHOD_CONFIGURATION_CHANGE"), strParam, true);
                }
                #endregion

                #region [SMART異常時の処理]
                //SMART異常時の処理を行う。
                if (serviceMode && bakHddList != null)
                {
                    // smartParam is shared by all disks. Its two slots are overwritten before each
                    // report, and smartErrFlg is cleared after each report so that one disk's
                    // result does not carry over to the next.
                    bool smartErrFlg = false;
                    object[] smartParam = new object[2];

                    StrgFsCommon.ESMStrgFsOutputDebugLog("SMART-Check Start");
                    // Each current disk is handled by its interface type. Only SCSI and IDE disks
                    // are checked; a disk with any other interface type gets no SMART report.
                    foreach (ESM_StorageHardDisk hdd in hddList)
                    {
                        bool hddFlg = false;
                        // A chain of lookups pairs the disk with its earlier record. First,
                        // hdd.InterfaceTypeIndex selects the current SCSI device by Index. That
                        // device's serial number then finds the earlier SCSI device. Finally, the
                        // earlier device's Index finds the earlier SCSI disk by
                        // InterfaceTypeIndex. Because the pairing goes through the serial number,
                        // a disk whose index changed is still compared with its own earlier
                        // status.
                        if (hdd.InterfaceType == (ushort)InterfaceTypeKeys.SCSI)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog("  SCSI:curhdd[" + hdd.Index + "].InterfaceTypeIndex=[" + hdd.InterfaceTypeIndex + "]");
                            ESM_StorageSCSIDevice scsi = null;
                            foreach (ESM_StorageSCSIDevice disk in scsiList)
                            {
                                StrgFsCommon.ESMStrgFsOutputDebugLog("   curscsi[" + disk.Index + ".DeviceTypeIndex=[" + disk.DeviceTypeIndex + "] serialNumber=[" + disk.SerialNumber + "]");
                                // Only the first current SCSI device with a matching Index is
                                // used; the break below ends the search even when no earlier
                                // record is found for it.
                                if (disk.Index == hdd.InterfaceTypeIndex)
                                {
                                    scsi = disk;
                                    foreach (ESM_StorageSCSIDevice bakdisk in bakScsiList)
                                    {
                                        StrgFsCommon.ESMStrgFsOutputDebugLog("    bakscsi[" + bakdisk.Index + "].SerialNumber=[" + bakdisk.SerialNumber + "]");
                                        // Only the first earlier device with the same serial
                                        // number is tried. If no earlier disk points at it, hddFlg
                                        // stays false and the new-disk check below applies.
                                        if (bakdisk.SerialNumber == disk.SerialNumber)
                                        {
                                            foreach (ESM_StorageHardDisk bakhdd in bakHddList)
                                            {
                                                if ((ushort)InterfaceTypeKeys.SCSI == bakhdd.InterfaceType)
                                                {
                                                    StrgFsCommon.ESMStrgFsOutputDebugLog("     bakhdd[" + bakhdd.Index + "].InterfaceTypeIndex=[" + bakhdd.InterfaceTypeIndex + "]");
                                                    if (bakdisk.Index == bakhdd.InterfaceTypeIndex)
                                                    {
                                                        StrgFsCommon.ESMStrgFsOutputDebugLog("      Hit! curhdd.Smart=[" + hdd.SmartStatus + "] bakhdd.Smart=[" + bakhdd.SmartStatus + "]");
                                                        //S.M.A.R.T.-Changeのログ出力
                                                        if (bakhdd.SmartStatus != hdd.SmartStatus && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                                        {
                                                            StrgFsCommon.ESMStrgFsOutputInfoLog("S.M.A.R.T.-Change Value:" + bakhdd.SmartStatus + "->" + hdd.SmartStatus);
                                                        }

                                                        // A report is prepared only on a change into status
                                                        // 1. For example, earlier 0 and now 1 is logged and
                                                        // reported, while earlier 1 and now 1 is neither
                                                        // logged nor reported.
                                                        if (hdd.SmartStatus == 1 && bakhdd.SmartStatus != hdd.SmartStatus && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                                        {
                                                            // scsi is not null on this path, because it was
                                                            // assigned when the Index matched. The address text
                                                            // gets the interface index, bus, target ID and LUN,
                                                            // and the identity text gets the disk index, vendor,
                                                            // model and firmware revision, each trimmed.
                                                            smartParam[0] = string.Format(rm.GetString("IDS_HDSADDR"), hdd.InterfaceTypeIndex, scsi.Bus, scsi.TargetID, scsi.LUN);
                                                            smartParam[1] = string.Format(rm.GetString("IDS_HDSID"), hdd.Index, scsi.Vendor.Trim(), scsi.Model.Trim(), scsi.FirmwareRevision.Trim());
                                                            smartErrFlg = true;
                                                        }

                                                        StrgFsCommon.ESMStrgFsOutputDebugLog("      hddFlg = true");
                                                        // This marks that an earlier record was found, so
                                                        // the new-disk check is skipped even when the status
                                                        // did not change.
                                                        hddFlg = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            // When no previous disk was matched, the disk is treated as new to
                            // this reading, and it is reported if it already shows status 1. A disk
                            // whose SCSI device is not in this reading is reported without its
                            // address and names.
                            if (!hddFlg)
                            {
                                StrgFsCommon.ESMStrgFsOutputDebugLog("   hddFlg != true -> curhdd.Smart=[" + hdd.SmartStatus + "]");
                                if (hdd.SmartStatus == 1 && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                {
                                    smartParam[0] = string.Format(rm.GetString("IDS_HDSADDR"), hdd.InterfaceTypeIndex, scsi?.Bus, scsi?.TargetID, scsi?.LUN);
                                    smartParam[1] = string.Format(rm.GetString("IDS_HDSID"), hdd.Index, scsi?.Vendor.Trim(), scsi?.Model.Trim(), scsi?.FirmwareRevision.Trim());
                                    smartErrFlg = true;
                                }
                            }
                        }
                        else if (hdd.InterfaceType == (ushort)InterfaceTypeKeys.IDE)
                        {
                            // The IDE path follows the same chain as the SCSI path, but it uses
                            // the IDE device list and only earlier disks whose interface type is
                            // IDE.
                            StrgFsCommon.ESMStrgFsOutputDebugLog("  IDE:curhdd[" + hdd.Index + "].InterfaceTypeIndex=[" + hdd.InterfaceTypeIndex + "]");
                            ESM_StorageIDEDevice ide = null;
                            foreach (ESM_StorageIDEDevice disk in ideList)
                            {
                                StrgFsCommon.ESMStrgFsOutputDebugLog("   curide[" + disk.Index + ".DeviceTypeIndex=[" + disk.DeviceTypeIndex + "] serialNumber=[" + disk.SerialNumber + "]");
                                if (disk.Index == hdd.InterfaceTypeIndex)
                                {
                                    ide = disk;
                                    foreach (ESM_StorageIDEDevice bakdisk in bakIdeList)
                                    {
                                        StrgFsCommon.ESMStrgFsOutputDebugLog("    bakide[" + bakdisk.Index + "].SerialNumber=[" + bakdisk.SerialNumber + "]");
                                        if (bakdisk.SerialNumber == disk.SerialNumber)
                                        {
                                            foreach (ESM_StorageHardDisk bakhdd in bakHddList)
                                            {
                                                if ((ushort)InterfaceTypeKeys.IDE == bakhdd.InterfaceType)
                                                {
                                                    StrgFsCommon.ESMStrgFsOutputDebugLog("     bakhdd[" + bakhdd.Index + "].InterfaceTypeIndex=[" + bakhdd.InterfaceTypeIndex + "]");
                                                    if (bakdisk.Index == bakhdd.InterfaceTypeIndex)
                                                    {
                                                        StrgFsCommon.ESMStrgFsOutputDebugLog("      Hit! curhdd.Smart=[" + hdd.SmartStatus + "] bakhdd.Smart=[" + bakhdd.SmartStatus + "]");
                                                        //S.M.A.R.T.-Changeのログ出力
                                                        if (bakhdd.SmartStatus != hdd.SmartStatus && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                                        {
                                                            StrgFsCommon.ESMStrgFsOutputInfoLog("S.M.A.R.T.-Change Value:" + bakhdd.SmartStatus + "->" + hdd.SmartStatus);
                                                        }

                                                        if (hdd.SmartStatus == 1 && bakhdd.SmartStatus != hdd.SmartStatus && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                                        {
                                                            // The IDE address text uses IDEConfiguration instead
                                                            // of bus, target and LUN, and the identity text has
                                                            // no vendor field.
                                                            smartParam[0] = string.Format(rm.GetString("IDS_HDIADDR"), hdd.InterfaceTypeIndex, ide.IDEConfiguration);
                                                            smartParam[1] = string.Format(rm.GetString("IDS_HDIID"), hdd.Index, ide.Model.Trim(), ide.FirmwareRevision.Trim());
                                                            smartErrFlg = true;
                                                        }
                                                        StrgFsCommon.ESMStrgFsOutputDebugLog("      hddFlg = true");
                                                        hddFlg = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            // As on the SCSI path, a disk with no earlier record is reported if it
                            // already shows status 1. If ide is null, the null-conditional
                            // arguments are formatted as empty text.
                            if (!hddFlg)
                            {
                                StrgFsCommon.ESMStrgFsOutputDebugLog("   hddFlg != true -> curhdd.Smart=[" + hdd.SmartStatus + "]");
                                if (hdd.SmartStatus == 1 && storageInstance.StorageConfig.HardDiskSmartMode == 1)
                                {
                                    smartParam[0] = string.Format(rm.GetString("IDS_HDIADDR"), hdd.InterfaceTypeIndex, ide?.IDEConfiguration);
                                    smartParam[1] = string.Format(rm.GetString("IDS_HDIID"), hdd.Index, ide?.Model.Trim(), ide?.FirmwareRevision.Trim());
                                    smartErrFlg = true;
                                }
                            }
                        }
                        // At most one SMART report is sent per disk, straight after that disk is
                        // checked. The report goes out before the next disk reuses smartParam.
                        if (smartErrFlg)
                        {
                            StrgFsCommon.ESMStrgFsReporting(rm.GetString("STRG_TRAPNAME_SMART_ERR"), 2147746793,
                                "ESMStorageService", "Storage HD Unit", rm.GetString("STRG_EVENTMESS_SMART_ERR"), rm.GetString("STRG_DEALMETHOD_SMART_ERR"), smartParam, true);
                            smartErrFlg = false;
                        }
                    }
                }
                #endregion

                #region [寿命異常時の処理]
                //寿命異常時の処理を行う。
                if (serviceMode && bakLifeList != null)
                {
                    // Endurance levels are checked only for lifespan entries that link to a
                    // current IDE device of type DISK, so entries with no such device are never
                    // reported.
                    StrgFsCommon.ESMStrgFsOutputDebugLog("LifeSpan-Check Start");
                    foreach (ESM_StorageLifeSpan nowlifeinst in lifeList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  nowlifeinst.Index=[" + nowlifeinst.Index + "] HDDIndex=[" + nowlifeinst.HDDIndex + "]");
                        foreach (ESM_StorageIDEDevice nowideinst in ideList)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog("   nowideinst.DeviceTypeIndex=[" + nowideinst.DeviceTypeIndex + "] serialNumber=[" + nowideinst.SerialNumber + "]");
                            if (nowideinst.DeviceType == (ushort)IDEDeviceKeys.DISK)
                            {
                                // The chain runs as follows. The lifespan entry's HDDIndex is
                                // matched to the current IDE disk's DeviceTypeIndex. The serial
                                // number then finds the earlier IDE device. Last, that device's
                                // DeviceTypeIndex is matched to the earlier lifespan entry's
                                // HDDIndex.
                                if (nowlifeinst.HDDIndex == nowideinst.DeviceTypeIndex)
                                {
                                    foreach (ESM_StorageIDEDevice bakideinst in bakIdeList)
                                    {
                                        StrgFsCommon.ESMStrgFsOutputDebugLog("    bakideinst.SerialNumber=[" + bakideinst.SerialNumber + "]");
                                        if (nowideinst.SerialNumber == bakideinst.SerialNumber)
                                        {
                                            StrgFsCommon.ESMStrgFsOutputDebugLog("     bakideinst.DeviceTypeIndex=[" + bakideinst.DeviceTypeIndex + "]");
                                            foreach (ESM_StorageLifeSpan baklifeinst in bakLifeList)
                                            {
                                                StrgFsCommon.ESMStrgFsOutputDebugLog("      baklifeinst.HDDIndex=[" + baklifeinst.HDDIndex + "]");
                                                if (bakideinst.DeviceTypeIndex == baklifeinst.HDDIndex)
                                                {
                                                    StrgFsCommon.ESMStrgFsOutputDebugLog("       Hit! nowlifeinst.EnduranceRemaining=[" + nowlifeinst.EnduranceRemaining + "] baklifeinst.EnduranceRemaining=[" + baklifeinst.EnduranceRemaining + "]");

                                                    // A value of -1 stands for no level in this reading.
                                                    // The previous level is copied in, so it is not
                                                    // reported as a change. Because lifeList has already
                                                    // been stored, the copied level is also carried into the
                                                    // next comparison.
                                                    if (nowlifeinst.EnduranceRemaining == -1)
                                                    {
                                                        // If the earlier level is also -1, both values are
                                                        // equal, so the entry is skipped by the check below.
                                                        nowlifeinst.EnduranceRemaining = baklifeinst.EnduranceRemaining;
                                                    }
                                                    //LifeSpan-Changeのログ出力
                                                    if (nowlifeinst.EnduranceRemaining == baklifeinst.EnduranceRemaining)
                                                    {
                                                        // An unchanged level produces neither a log line nor
                                                        // a report.
                                                        break;
                                                    }
                                                    // The change is logged before the range check below,
                                                    // so a level outside the reportable range is still
                                                    // logged.
                                                    StrgFsCommon.ESMStrgFsOutputInfoLog("LifeSpan-Change Lv:" + baklifeinst.EnduranceRemaining + "->" + nowlifeinst.EnduranceRemaining);

                                                    object[] lifeParam = new object[2];
                                                    // ssd情報
                                                    lifeParam[0] = string.Format(rm.GetString("IDS_HDIADDR"), nowideinst.Index, nowideinst.IDEConfiguration);
                                                    // The address uses the IDE device Index and the
                                                    // identity uses its DeviceTypeIndex, unlike the
                                                    // SMART path, which takes both values from the disk
                                                    // record.
                                                    lifeParam[1] = string.Format(rm.GetString("IDS_HDIID"), nowideinst.DeviceTypeIndex, nowideinst.Model.Trim(), nowideinst.FirmwareRevision.Trim());

                                                    //寿命情報Lv基にトラップ通報
                                                    if (nowlifeinst.EnduranceRemaining < (byte)LifeSpanKeys.END || nowlifeinst.EnduranceRemaining > (byte)LifeSpanKeys.SAFE)
                                                    {
                                                        break;
                                                    }

                                                    // Each position gives the suffix for the resource
                                                    // keys of one level, so lvKey and evcode must stay
                                                    // in step with the LifeSpanKeys values. For example,
                                                    // a level of 3 picks "RUNOUT" and builds
                                                    // STRG_TRAPNAME_ENDURANCE_RUNOUT and the matching
                                                    // message and remedy keys. Position 0 has no report.
                                                    object[] lvKey = { "", "END", "LESS", "RUNOUT", "REDUCING", "SAFE" };
                                                    uint[] evcode = { 0,
                                                    3221488720u,
                                                    2147746895u,
                                                    2147746894u,
                                                    1074005069u,
                                                    1074005068u };

                                                    string trap = "STRG_TRAPNAME_ENDURANCE_" + lvKey[nowlifeinst.EnduranceRemaining];
                                                    string evtMsg = "STRG_EVENTMESS_ENDURANCE_" + lvKey[nowlifeinst.EnduranceRemaining];
                                                    string remedy = "STRG_DEALMETHOD_ENDURANCE_" + lvKey[nowlifeinst.EnduranceRemaining];
                                                    // The last argument to ESMStrgFsReporting is true
                                                    // only for the END and LESS levels and false for the
                                                    // other reported levels. The SMART and configuration
                                                    // reports always pass true.
                                                    bool actionKey = false;

                                                    if (nowlifeinst.EnduranceRemaining == (byte)LifeSpanKeys.END)
                                                    {
                                                        actionKey = true;
                                                    }
                                                    if (nowlifeinst.EnduranceRemaining == (byte)LifeSpanKeys.LESS)
                                                    {
                                                        actionKey = true;
                                                    }

                                                    StrgFsCommon.ESMStrgFsOutputDebugLog("       Report_LifeSpanLv" + nowlifeinst.EnduranceRemaining);
                                                    StrgFsCommon.ESMStrgFsReporting(rm.GetString(trap), evcode[nowlifeinst.EnduranceRemaining],
                                                            "ESMStorageService", "Storage HD Unit", rm.GetString(evtMsg), rm.GetString(remedy), lifeParam, actionKey);
                                                    // At most one report is sent per lifespan entry. The
                                                    // breaks that follow stop each enclosing search at
                                                    // its first match.
                                                    break;
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                #endregion

                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception ex)
            {
                // Every failure, including the rethrown allocation errors, is logged with its type
                // and message. The caller then receives only a new exception with a fixed message,
                // which does not carry the original exception.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                throw new Exception("Failure [ESMStorageInfoJudge()]");
            }
        }

        #endregion
        #endregion
    }
}
