using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    public partial class ESM_StorageCommon
    {
        #region Variable
        // Storage information
        public ESM_StorageConfig StorageConfig;
        public ESM_StorageTotalNumber StorageTotalNumber;
        public ushort LifeTotalNumber;
        public List<ESM_StorageController> StorageControllerList;
        public List<ESM_StorageSCSIDevice> StorageSCSIDeviceList;
        public List<ESM_StorageIDEDevice> StorageIDEDeviceList;
        public List<ESM_StorageHardDisk> StorageHardDiskList;
        public List<ESM_StorageCDROM> StorageCDROMList;
        public List<ESM_StorageTape> StorageTapeList;
        public List<ESM_StorageOpticalMemory> StorageOpticalMemoryList;
        public List<ESM_StorageMisc> StorageMiscList;
        public List<ESM_StorageLifeSpan> StorageLifeList;

        // Thread flag
        private static Thread storageThread = null;
        private static bool serviceMode = false;
        private static bool storageThreadRunning = false;

        // Default configuration
        internal const ushort STRG_DEF_MONITOR_CYCLE = 60;
        internal const ushort STRG_DEF_MAX_MONITOR_CYCLE = 3600;
        internal const ushort STRG_DEF_MIN_MONITOR_CYCLE = 10;
        private const short STRG_DEF_SMART_MODE = 1;
        #endregion

        /// <summary>
        /// Creates the instance on first use. In service mode the monitor thread owns it, so this refuses until the
        /// thread exists.
        /// </summary>
        public static void ESMStorageInitProvaider()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");

                if (storageInstance == null)
                {
                    serviceMode = StrgFsCommon.ESMStrgFsGetServiceMode();
                    if (serviceMode)
                    {
                        if (storageThread == null)
                        {
                            throw new Exception("MonitorThread is not running");
                        }
                    }
                    else
                    {
                        StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_STRG);
                    }

                    ESMStorageCreateInstance();
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception e)
            {
                // The next call starts from scratch.
                storageInstance = null;
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageInitProvaider()]");
            }
        }

        /// <summary>
        /// Returns the instance: in service mode refreshed from the shared memory sections the invoker bits select,
        /// otherwise rescanned (except for the configuration alone).
        /// </summary>
        public static ESM_StorageCommon ESMStorageGetInstance(ushort invoker)
        {
            bool lockFlg = false;

            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<--- invoker[" + invoker.ToString("X") + "]");
                try
                {
                    Monitor.TryEnter(instLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        throw new SynchronizationLockException("ESMStorageGetInstance_Call_[" + invoker.ToString("X") + "]_Lock_[" + instLockInvoker.ToString("X") + "]");
                    }
                    instLockInvoker = invoker;

                    if (serviceMode)
                    {
                        if (storageThread == null)
                        {
                            throw new Exception("MonitorThread is not running");
                        }
                        ESMStorageSharedMemoryGet(invoker);
                    }
                    else if (invoker != (ushort)ProviderFunctionTypes.ESM_STRG_SETCNF)
                    {
                        ESMStorageInfoJudge();
                    }
                    return storageInstance;
                }
                finally
                {
                    if (lockFlg)
                    {
                        Monitor.Exit(instLockObj);
                    }
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
                }
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageGetInstance()]");
            }
        }

        /// <summary>
        /// Creates the instance from storage.dat, or from a scan with the default configuration when the file is
        /// missing or invalid, then publishes it to shared memory.
        /// </summary>
        private static void ESMStorageCreateInstance()
        {
            FileStream fileStream = null;
            bool restore = false;

            if (storageInstance != null)
            {
                return;
            }

            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
                storageInstance = new ESM_StorageCommon();

                if (File.Exists(StrgFsConstant.ESM_STRG_DATFILENAME))
                {
                    try
                    {
                        fileStream = new FileStream(StrgFsConstant.ESM_STRG_DATFILENAME, FileMode.Open, FileAccess.Read);
                        strgDatfile datFile = (strgDatfile)new BinaryFormatter().Deserialize(fileStream);
                        storageInstance.StorageConfig = datFile.strgConfig;
                        storageInstance.StorageControllerList = datFile.strgCtrlList;
                        storageInstance.StorageSCSIDeviceList = datFile.strgScsiList;
                        storageInstance.StorageIDEDeviceList = datFile.strgIdeList;
                        storageInstance.StorageHardDiskList = datFile.strgHddList;
                        storageInstance.StorageCDROMList = datFile.strgCdList;
                        storageInstance.StorageTapeList = datFile.strgTapeList;
                        storageInstance.StorageOpticalMemoryList = datFile.strgOptList;
                        storageInstance.StorageMiscList = datFile.strgMiscList;
                        storageInstance.StorageLifeList = datFile.strgLifeList;
                        StrgFsCommon.ESMStrgFsOutputInfoLog("StrgDatFile_loaded");
                        restore = true;
                    }
                    catch (Exception e)
                    {
                        StrgFsCommon.ESMStrgFsOutputWarningLog("[binaryFormatter.Deserialize()] " + e.GetType().FullName + ":" + e.Message);
                        StrgFsCommon.ESMStrgFsOutputWarningLog("Data file is invalid. Initialize");
                    }
                }

                if (restore == false)
                {
                    ESMStorageGetInfo(out storageInstance.StorageControllerList, out storageInstance.StorageSCSIDeviceList,
                        out storageInstance.StorageIDEDeviceList, out storageInstance.StorageHardDiskList, out storageInstance.StorageCDROMList,
                        out storageInstance.StorageTapeList, out storageInstance.StorageOpticalMemoryList, out storageInstance.StorageMiscList,
                        out storageInstance.StorageLifeList);

                    // New disks start as normal, so the first scan in service mode reports a disk that already fails.
                    foreach (ESM_StorageHardDisk hdd in storageInstance.StorageHardDiskList)
                    {
                        hdd.SmartStatus = 0;
                    }

                    storageInstance.StorageConfig = new ESM_StorageConfig();
                    storageInstance.StorageConfig.MonitorCycle = STRG_DEF_MONITOR_CYCLE;
                    storageInstance.StorageConfig.MonitorCycleDefault = STRG_DEF_MONITOR_CYCLE;
                    storageInstance.StorageConfig.MonitorCycleMax = STRG_DEF_MAX_MONITOR_CYCLE;
                    storageInstance.StorageConfig.MonitorCycleMin = STRG_DEF_MIN_MONITOR_CYCLE;
                    storageInstance.StorageConfig.HardDiskSmartMode = STRG_DEF_SMART_MODE;
                    StrgFsCommon.ESMStrgFsOutputInfoLog("StrgDatFile_Not_loaded");
                }

                // storage.dat keeps no life count, so the totals always come from the lists.
                ESMStorageSetTotalNumber();
                ESMStorageSharedMemoryInit();
                ESMStorageSharedMemorySet(34815);

                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageCreateInstance()]");
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        /// <summary>
        /// Sets the totals from the lists.
        /// </summary>
        private static void ESMStorageSetTotalNumber()
        {
            ESM_StorageTotalNumber totalNumber = new ESM_StorageTotalNumber();
            totalNumber.ControllerTotalNumber = (ushort)storageInstance.StorageControllerList.Count;
            totalNumber.SCSIDeviceTotalNumber = (ushort)storageInstance.StorageSCSIDeviceList.Count;
            totalNumber.IDEDeviceTotalNumber = (ushort)storageInstance.StorageIDEDeviceList.Count;
            totalNumber.HardDiskTotalNumber = (ushort)storageInstance.StorageHardDiskList.Count;
            totalNumber.CDROMTotalNumber = (ushort)storageInstance.StorageCDROMList.Count;
            totalNumber.TapeTotalNumber = (ushort)storageInstance.StorageTapeList.Count;
            totalNumber.OpticalMemoryTotalNumber = (ushort)storageInstance.StorageOpticalMemoryList.Count;
            totalNumber.MiscTotalNumber = (ushort)storageInstance.StorageMiscList.Count;
            storageInstance.StorageTotalNumber = totalNumber;
            storageInstance.LifeTotalNumber = (ushort)storageInstance.StorageLifeList.Count;
            StrgFsCommon.ESMStrgFsOutputDebugLog("HardDiskTotalNumber=[" + totalNumber.HardDiskTotalNumber + "] LifeTotalNumber=[" + storageInstance.LifeTotalNumber + "]");
        }

        /// <summary>
        /// Scans the storage controllers and devices through WMI: Win32_SCSIController, Win32_DiskDrive (hard disk
        /// media: hard disks, removable media: optical memories, others: misc), Win32_CDROMDrive and Win32_TapeDrive, each device
        /// also listed as the SCSI or IDE device behind it; the disks' failure prediction and S.M.A.R.T. attributes
        /// (root\WMI) give SmartStatus and, for IDE disks with a wear attribute of m2ssdList, the endurance level.
        /// </summary>
        private static void ESMStorageGetInfo(out List<ESM_StorageController> ctrlList, out List<ESM_StorageSCSIDevice> scsiList,
            out List<ESM_StorageIDEDevice> ideList, out List<ESM_StorageHardDisk> hddList, out List<ESM_StorageCDROM> cdList,
            out List<ESM_StorageTape> tapeList, out List<ESM_StorageOpticalMemory> optMemList, out List<ESM_StorageMisc> miscList,
            out List<ESM_StorageLifeSpan> lifeList)
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
                ctrlList = new List<ESM_StorageController>();
                scsiList = new List<ESM_StorageSCSIDevice>();
                ideList = new List<ESM_StorageIDEDevice>();
                hddList = new List<ESM_StorageHardDisk>();
                cdList = new List<ESM_StorageCDROM>();
                tapeList = new List<ESM_StorageTape>();
                optMemList = new List<ESM_StorageOpticalMemory>();
                miscList = new List<ESM_StorageMisc>();
                lifeList = new List<ESM_StorageLifeSpan>();
                ctrlIndex = scsiIndex = ideIndex = hddIndex = cdIndex = tapeIndex = optMemIndex = miscIndex = lifeIndex = 1;

                // Wear attributes of SSDs, whose normalized value falls from 100: SSD life left, media wearout
                // indicator, wear leveling count; an empty model stands for every model.
                if (m2ssdList.Count == 0)
                {
                    foreach (short attrId in new short[] { 231, 233, 177 })
                    {
                        m2ssdList.Add(new m2ssdStruct { model = "", attrId = attrId, max = 100, lv5 = 50, lv4 = 30, lv3 = 10, lv2 = 5, min = 0 });
                    }
                }

                // Controllers, in the order of their port numbers
                foreach (ManagementObject mo in new ManagementClass("Win32_SCSIController").GetInstances())
                {
                    ESM_StorageController ctrl = new ESM_StorageController();
                    ctrl.Index = ctrlIndex++;
                    ctrl.InterfaceType = (short)InterfaceTypeKeys.SCSI;
                    ctrl.Model = Convert.ToString(mo["Name"]);
                    ctrl.Driver = Convert.ToString(mo["DriverName"]);
                    ctrlList.Add(ctrl);
                }

                Dictionary<string, bool> predictFailure = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject mo in new ManagementClass(@"root\WMI:MSStorageDriver_FailurePredictStatus").GetInstances())
                {
                    predictFailure[(string)mo["InstanceName"]] = (bool)mo["PredictFailure"];
                }
                Dictionary<string, byte[]> smartData = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                foreach (ManagementObject mo in new ManagementClass(@"root\WMI:MSStorageDriver_FailurePredictData").GetInstances())
                {
                    smartData[(string)mo["InstanceName"]] = (byte[])mo["VendorSpecific"];
                }

                foreach (ManagementObject mo in new ManagementClass("Win32_DiskDrive").GetInstances())
                {
                    string mediaType = Convert.ToString(mo["MediaType"]);
                    bool ide = Convert.ToString(mo["InterfaceType"]) == "IDE";
                    short interfaceType = (short)(ide ? InterfaceTypeKeys.IDE : InterfaceTypeKeys.SCSI);
                    string model = Convert.ToString(mo["Model"]);
                    string firmware = Convert.ToString(mo["FirmwareRevision"]);
                    string serial = Convert.ToString(mo["SerialNumber"]);
                    if (mediaType.EndsWith("hard disk media"))
                    {
                        ESM_StorageHardDisk hdd = new ESM_StorageHardDisk();
                        hdd.Index = hddIndex++;
                        hdd.PNPDeviceID = Convert.ToString(mo["PNPDeviceID"]);
                        hdd.InterfaceType = interfaceType;
                        hdd.InterfaceTypeIndex = ESMStorageAddDevice(mo, IDEDeviceKeys.DISK, hdd.Index, ide, model, firmware, serial, scsiList, ideList);

                        // Windows names a disk's failure prediction data after its PNP device ID
                        bool failing;
                        byte[] data;
                        hdd.SmartStatus = (short)(predictFailure.TryGetValue(hdd.PNPDeviceID + "_0", out failing) && failing ? 1 : 0);
                        if (ide && smartData.TryGetValue(hdd.PNPDeviceID + "_0", out data))
                        {
                            ESMStorageAddLifeSpan(lifeList, hdd.Index, model, data);
                        }
                        hddList.Add(hdd);
                    }
                    else if (mediaType == "Removable Media")
                    {
                        ESM_StorageOpticalMemory opt = new ESM_StorageOpticalMemory();
                        opt.Index = optMemIndex++;
                        opt.InterfaceType = interfaceType;
                        opt.InterfaceTypeIndex = ESMStorageAddDevice(mo, IDEDeviceKeys.OPTICAL, opt.Index, ide, model, firmware, serial, scsiList, ideList);
                        optMemList.Add(opt);
                    }
                    else
                    {
                        ESM_StorageMisc misc = new ESM_StorageMisc();
                        misc.Index = miscIndex++;
                        misc.InterfaceType = interfaceType;
                        misc.InterfaceTypeIndex = ESMStorageAddDevice(mo, IDEDeviceKeys.MISC, misc.Index, ide, model, firmware, serial, scsiList, ideList);
                        miscList.Add(misc);
                    }
                }

                foreach (ManagementObject mo in new ManagementClass("Win32_CDROMDrive").GetInstances())
                {
                    ESM_StorageCDROM cd = new ESM_StorageCDROM();
                    cd.Index = cdIndex++;
                    cd.InterfaceType = (short)InterfaceTypeKeys.SCSI;
                    cd.InterfaceTypeIndex = ESMStorageAddDevice(mo, IDEDeviceKeys.CDROM, cd.Index, false, Convert.ToString(mo["Name"]),
                        Convert.ToString(mo["MfrAssignedRevisionLevel"]), Convert.ToString(mo["SerialNumber"]), scsiList, ideList);
                    cdList.Add(cd);
                }

                foreach (ManagementObject mo in new ManagementClass("Win32_TapeDrive").GetInstances())
                {
                    ESM_StorageTape tape = new ESM_StorageTape();
                    tape.Index = tapeIndex++;
                    tape.InterfaceType = (short)InterfaceTypeKeys.SCSI;
                    tape.InterfaceTypeIndex = ESMStorageAddDevice(mo, IDEDeviceKeys.TAPE, tape.Index, false, Convert.ToString(mo["Name"]),
                        "", "", scsiList, ideList);
                    tapeList.Add(tape);
                }

                ESMStorageInstanceDebugOutput(null, null, ctrlList, scsiList, ideList, hddList, cdList, tapeList, optMemList, miscList, lifeList);
                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageGetInfo()]");
            }
        }

        /// <summary>
        /// Lists the SCSI device, or the IDE device (channel and position from the SCSI bus and target), that a
        /// drive is, and returns its Index; the controller is the one of the drive's port.
        /// </summary>
        private static ushort ESMStorageAddDevice(ManagementObject mo, IDEDeviceKeys deviceType, ushort deviceTypeIndex, bool ide,
            string model, string firmware, string serial, List<ESM_StorageSCSIDevice> scsiList, List<ESM_StorageIDEDevice> ideList)
        {
            ushort controllerIndex = (ushort)(Convert.ToUInt16(mo["SCSIPort"]) + 1);
            ushort bus = Convert.ToUInt16(mo["SCSIBus"]);
            ushort target = Convert.ToUInt16(mo["SCSITargetId"]);

            if (ide)
            {
                ESM_StorageIDEDevice ideDevice = new ESM_StorageIDEDevice();
                ideDevice.Index = ideIndex++;
                ideDevice.DeviceType = (ushort)deviceType;
                ideDevice.DeviceTypeIndex = deviceTypeIndex;
                ideDevice.ControllerIndex = controllerIndex;
                ideDevice.IDEConfiguration = (ushort)(bus * 2 + target);
                ideDevice.Model = model;
                ideDevice.FirmwareRevision = firmware;
                ideDevice.SerialNumber = serial;
                ideList.Add(ideDevice);
                return ideDevice.Index;
            }

            ESM_StorageSCSIDevice scsiDevice = new ESM_StorageSCSIDevice();
            scsiDevice.Index = scsiIndex++;
            scsiDevice.DeviceType = (ushort)deviceType;
            scsiDevice.DeviceTypeIndex = deviceTypeIndex;
            scsiDevice.ControllerIndex = controllerIndex;
            scsiDevice.Bus = bus;
            scsiDevice.TargetID = target;
            scsiDevice.LUN = Convert.ToUInt16(mo["SCSILogicalUnit"]);
            scsiDevice.Vendor = Convert.ToString(mo["Manufacturer"]);
            scsiDevice.Model = model;
            scsiDevice.FirmwareRevision = firmware;
            scsiDevice.SerialNumber = serial;
            scsiList.Add(scsiDevice);
            return scsiDevice.Index;
        }

        /// <summary>
        /// Adds the endurance entry of a disk whose model has a wear attribute in m2ssdList: the attribute's current
        /// value gives the level (lv5 and above SAFE, lv4 REDUCING, lv3 RUNOUT, lv2 LESS, below END), -1 when the
        /// S.M.A.R.T. data lacks it or it lies outside min..max.
        /// </summary>
        private static void ESMStorageAddLifeSpan(List<ESM_StorageLifeSpan> lifeList, ushort hddIndex, string model, byte[] data)
        {
            foreach (m2ssdStruct m2ssd in m2ssdList)
            {
                // S.M.A.R.T. data: 2 bytes of revision, then 30 attributes of 12 bytes (id, flags, current value, ...)
                for (int offset = 2; model.StartsWith(m2ssd.model) && offset + 12 <= data.Length; offset += 12)
                {
                    if (data[offset] != 0 && data[offset] == m2ssd.attrId)
                    {
                        int value = data[offset + 3];
                        LifeSpanKeys level = value >= m2ssd.lv5 ? LifeSpanKeys.SAFE : value >= m2ssd.lv4 ? LifeSpanKeys.REDUCING
                            : value >= m2ssd.lv3 ? LifeSpanKeys.RUNOUT : value >= m2ssd.lv2 ? LifeSpanKeys.LESS : LifeSpanKeys.END;
                        ESM_StorageLifeSpan life = new ESM_StorageLifeSpan();
                        life.Index = lifeIndex++;
                        life.HDDIndex = (short)hddIndex;
                        life.EnduranceRemaining = (short)(value < m2ssd.min || value > m2ssd.max ? -1 : (int)level);
                        lifeList.Add(life);
                        return;
                    }
                }
            }
        }
    }
}
