/*
 * Runs the storage provider's background monitoring cycle and applies its runtime settings.
 * ESMStorageWatch loops while storageThreadRunning is set. Each pass calls ESMStorageWatchProc,
 * which wraps ESMStorageInfoJudge, writes the DAT file only after a pass that threw nothing, and
 * then sleeps for the configured cycle. ESMStorageCommonSetting changes the monitor cycle or SMART
 * mode while holding instLockObj, then rewrites shared memory and the DAT file, so the sleeping
 * loop picks up a new cycle on its next pass. ESMStorageGetThreadSts reports whether that thread
 * is alive, and ESMStorageInstanceDebugOutput dumps any supplied data objects to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;

using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
    // Common processing class
    public partial class ESM_StorageCommon
    {
        #region Variable
        /// <summary>
        /// Shared instance whose StorageConfig drives the loop; ESMStorageCommonSetting creates it
        /// through ESMStorageInitProvaider when it is still null, while ESMStorageWatch reads it
        /// with no null check.
        /// </summary>
        private static ESM_StorageCommon storageInstance = null;

        // Hard disk list
        private static List<scsiAddressStruct> scsiAddressList = new List<scsiAddressStruct>();

        // Structure size
        private static int strgConfStructSize = Marshal.SizeOf(typeof(StorageConfigStruct));
        /// <summary>
        /// Each value is the unmanaged size in bytes of the matching struct, computed once by
        /// Marshal.SizeOf when the class is first initialized, so later code can use it without
        /// repeating the lookup.
        /// </summary>
        private static int strgTotNumStructSize = Marshal.SizeOf(typeof(StorageTotalNumberStruct));
        private static int strgCtrlStructSize = Marshal.SizeOf(typeof(StorageControllerStruct));
        private static int strgScsiStructSize = Marshal.SizeOf(typeof(StorageSCSIDeviceStruct));
        private static int strgIdeStructSize = Marshal.SizeOf(typeof(StorageIDEDeviceStruct));
        private static int strgHddStructSize = Marshal.SizeOf(typeof(StorageHardDiskStruct));
        private static int strgCdStructSize = Marshal.SizeOf(typeof(StorageCDROMStruct));
        private static int strgTapeStructSize = Marshal.SizeOf(typeof(StorageTapeStruct));
        private static int strgOptMemStructSize = Marshal.SizeOf(typeof(StorageOpticalMemoryStruct));
        private static int strgMiscStructSize = Marshal.SizeOf(typeof(StorageMiscStruct));
        private static int strgLifeStructSize = Marshal.SizeOf(typeof(StorageLifeStruct));

        // Shared memory
        private static System.IntPtr shmMapStrgConf = System.IntPtr.Zero;
        /// <summary>
        /// The fields come in shmMap/shmPtr pairs, one pair per data category matching the struct
        /// sizes above, and all start as IntPtr.Zero until assigned.
        /// </summary>
        private static System.IntPtr shmPtrStrgConf = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgTotNum = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgTotNum = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgCtrl = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgCtrl = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgScsi = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgScsi = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgIde = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgIde = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgHdd = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgHdd = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgCd = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgCd = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgTape = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgTape = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgOptMem = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgOptMem = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgMisc = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgMisc = System.IntPtr.Zero;
        private static System.IntPtr shmMapStrgLife = System.IntPtr.Zero;
        private static System.IntPtr shmPtrStrgLife = System.IntPtr.Zero;

        /// <summary>
        /// Static working lists, so their contents persist between calls instead of being rebuilt
        /// per instance.
        /// </summary>
        private static List<devicesDataStruct> devicesDataList = new List<devicesDataStruct>();
        private static List<string> portDataList = new List<string>();
        private static List<m2ssdStruct> m2ssdList = new List<m2ssdStruct>();

        /// <summary>
        /// One index counter per data category, each starting at 1 rather than 0.
        /// </summary>
        private static ushort ctrlIndex = 1;
        private static ushort scsiIndex = 1;
        private static ushort ideIndex = 1;
        private static ushort hddIndex = 1;
        private static ushort cdIndex = 1;
        private static ushort tapeIndex = 1;
        private static ushort optMemIndex = 1;
        private static ushort miscIndex = 1;
        private static ushort lifeIndex = 1;
        private static int enduranceBackValue = -1; //-1:Before recording

        // Object for exclusive control
        private static object shmLockObj = new object();
        private static ushort shmLockInvoker = 0;

        private static object instLockObj = new object();       // lock class module
        private static ushort instLockInvoker = 0;

        /// <summary>
        /// Resource lookup taken from the generated Properties.Resources class of this provider.
        /// </summary>
        private static ResourceManager rm = ESM_StorageProvider.Properties.Resources.ResourceManager;
        #endregion

        /// <summary>
        /// Monitor thread surveilance Acquisition
        /// </summary>
        /// <returns>1:right 0:wrong</returns>
        public static uint ESMStorageGetThreadSts()
        {
            // Returns 1 only when the process is in service mode, storageThread exists and its
            // state is neither Aborted nor Stopped; each failed check logs its reason and returns
            // 0.
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");

                // The service mode is re-read on every call rather than cached, so the answer
                // follows the current mode.
                serviceMode = StrgFsCommon.ESMStrgFsGetServiceMode();
                if (!serviceMode)
                {
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->> return [0:not servicemode] ");
                    return 0;
                }

                // Thread is done
                if(storageThread == null)
                {
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->> return [0:Thread is Null] ");
                    return 0;
                }
                // A thread sleeping between cycles is in WaitSleepJoin, which passes this test and
                // counts as alive.
                if (storageThread.ThreadState == ThreadState.Aborted ||
                    storageThread.ThreadState == ThreadState.Stopped)
                {
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->> return [0:Thread Stopped] ");
                    return 0;
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->> return [1]");
                return 1;

            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Thread body that repeats gather, write and sleep until storageThreadRunning turns false.
        /// The flag is checked only at the top of each pass, so a stop request takes effect only
        /// after the current sleep ends, up to one full cycle later.
        /// </summary>
        private static void ESMStorageWatch()
        {
            bool flgNormal = false;

            try
            {
                StrgFsCommon.ESMStrgFsOutputInfoLog("StrgThread Start");
                while (storageThreadRunning)
                {
                    try
                    {
                        // Monitoring process
                        ESMStorageWatchProc();
                        
                        // flgNormal is set on every pass, true after a clean gather and false
                        // after a failure, so the DAT file is written only after a gather that
                        // threw nothing.
                        flgNormal = true;
                    }
                    catch (Exception ex)
                    {
                        StrgFsCommon.ESMStrgFsOutputWarningLog("Failure Get Data");
                        StrgFsCommon.ESMStrgFsOutputWarningLog(ex.GetType().FullName + ":" + ex.Message);

                        // Skip writing DAT file
                        flgNormal = false;
                    }

                    if(flgNormal == true)
                    {
                        // DAT file write
                        try
                        {
                            // A write failure is only logged as a warning and does not stop the
                            // loop.
                            ESMStorageDatFileCreate(false);
                        }
                        catch (Exception ex)
                        {
                            StrgFsCommon.ESMStrgFsOutputWarningLog("Failure Write DatFile");
                            StrgFsCommon.ESMStrgFsOutputWarningLog(ex.GetType().FullName + ":" + ex.Message);
                        }                    
                    }

                    // Monitoring cycle
                    StrgFsCommon.ESMStrgFsOutputDebugLog("Thread.Sleep...start[" + (storageInstance.StorageConfig.MonitorCycle * 1000).ToString() + "]");
                    // MonitorCycle is in seconds and is re-read on each pass, so a change made by
                    // ESMStorageCommonSetting applies from the next sleep. For example, a value of
                    // 60 gives Thread.Sleep(60000).
                    Thread.Sleep(storageInstance.StorageConfig.MonitorCycle * 1000);
                    StrgFsCommon.ESMStrgFsOutputDebugLog("Thread.Sleep...end");
                }
            }
            catch (ThreadAbortException taex)
            {
                // An aborted thread lands here and is logged as information. The runtime rethrows
                // ThreadAbortException at the end of this catch, and the finally still logs the
                // stop.
                StrgFsCommon.ESMStrgFsOutputInfoLog(taex.GetType().FullName + ":" + taex.Message);
            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                // Any other exception that escapes the loop ends monitoring. The original type and
                // message survive only in the log, not in the exception thrown here.
                throw new Exception("Failure [ESMStorageWatch()]");
            }
            finally
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("StrgThread Stop");
            }
        }

        /// <summary>
        /// One monitoring pass: ESMStorageInfoJudge does the gathering. A failure is logged here
        /// and rethrown as a generic exception, so ESMStorageWatch marks the pass as failed and
        /// skips the DAT write.
        /// </summary>
        private static void ESMStorageWatchProc()
        {
            try
            {
                // Status acquisition
                ESMStorageInfoJudge();
            }
            catch(Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                throw new Exception("Failure [ESMStorageWatchProc()]");
            }
        }

        // Set
        public static bool ESMStorageCommonSetting(ushort type, ushort value)
        {
            // Type 1 sets MonitorCycle and type 2 sets HardDiskSmartMode; any other type changes
            // nothing but still rewrites shared memory and the DAT file. Returns true on success,
            // and false when the lock times out or any step throws.
            try
            {
                // A setting can arrive before the provider is set up; the code after this assumes
                // storageInstance is no longer null.
                if (storageInstance == null)
                {
                    // Initialization
                    ESMStorageInitProvaider();
                }

                // lock
                bool gotLock = false;
                try
                {
                    // Waits at most 3000 ms for instLockObj. gotLock records whether the lock was
                    // taken, so the finally releases only a lock this call actually holds.
                    System.Threading.Monitor.TryEnter(instLockObj, 3000, ref gotLock);
                    if (gotLock == false)
                    {
                        StrgFsCommon.ESMStrgFsOutputErrorLog("ESMStorageCommonSetting_An instance couldn't be locked.");
                        return false;
                    }

                    // Value set
                    switch (type)
                    {
                        case 1:       // MonitorCycle
                            StrgFsCommon.ESMStrgFsOutputInfoLog("[MonitorCycle_Change] value:[" + storageInstance.StorageConfig.MonitorCycle.ToString() 
                                                            + "->" + value.ToString() + "]");
                            storageInstance.StorageConfig.MonitorCycle = value;
                            break;
                        case 2:  // HardDiskSmartMode
                            StrgFsCommon.ESMStrgFsOutputInfoLog("[HardDiskSmartMode_Change] value:[" + storageInstance.StorageConfig.HardDiskSmartMode.ToString() 
                                                            + "->" + value.ToString() + "]");
                            // The ushort is cast to short in an unchecked context, so values above
                            // 32767 wrap negative; for example 65535 becomes -1.
                            storageInstance.StorageConfig.HardDiskSmartMode = (short)value;
                            break;
                        // Unknown types leave the configuration unchanged, and the writes below
                        // still run.
                        default:
                            break;
                    }

                    // Write to shared memory Storage configuration information
                    ESMStorageSharedMemorySet(34815);
                    
                    // DAT file write
                    ESMStorageDatFileCreate(false);
                }
                finally
                {
                    // Releasing only when gotLock is true avoids Monitor.Exit throwing
                    // SynchronizationLockException after a TryEnter that timed out.
                    if (gotLock)
                    {
                        System.Threading.Monitor.Exit(instLockObj);
                    }
                }

            }
            catch (Exception ex)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [ESMStorageCommonSetting()]");
                // Exceptions from initialization, the shared-memory write or the DAT write all end
                // here as false; the inner finally has already released the lock.
                return false;
            }
            
            StrgFsCommon.ESMStrgFsOutputInfoLog("Set of values was successful");
            return true;
        }

        /// <summary>
        /// Writes each supplied object to the debug log as a header line followed by its fields.
        /// Every parameter is optional and skipped when null, so callers pass only the parts they
        /// hold; for example, passing only hddList logs just the hard disks. An empty list logs
        /// nothing.
        /// </summary>
        private static void ESMStorageInstanceDebugOutput(ESM_StorageConfig conf              = null, 
                                                          ESM_StorageTotalNumber totalNum     = null, 
                                                          List<ESM_StorageController> ctrlList = null, 
                                                          List<ESM_StorageSCSIDevice> scsiList = null, 
                                                          List<ESM_StorageIDEDevice> ideList   = null,
                                                          List<ESM_StorageHardDisk> hddList    = null, 
                                                          List<ESM_StorageCDROM> cdList        = null,
                                                          List<ESM_StorageTape> tapeList       = null, 
                                                          List<ESM_StorageOpticalMemory> optMemList = null, 
                                                          List<ESM_StorageMisc> miscList       = null, 
                                                          List<ESM_StorageLifeSpan> lifeList   = null)
        {
            try
            {
                if (conf != null)
                {
                    StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageConfig---");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  HardDiskSmartMode=[" + conf.HardDiskSmartMode + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  MonitorCycle=[" + conf.MonitorCycle + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  MonitorCycleDefault=[" + conf.MonitorCycleDefault + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  MonitorCycleMax=[" + conf.MonitorCycleMax + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  MonitorCycleMin=[" + conf.MonitorCycleMin + "]");
                }
                // The totals are logged as one block under a single header, while each list below
                // repeats its header once per element.
                if (totalNum != null)
                {
                    StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageTotalNumber---");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  ControllerTotalNumber=[" + totalNum.ControllerTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  SCSIDeviceTotalNumber=[" + totalNum.SCSIDeviceTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  IDEDeviceTotalNumber=[" + totalNum.IDEDeviceTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  HardDiskTotalNumber=[" + totalNum.HardDiskTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  CDROMTotalNumber=[" + totalNum.CDROMTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  TapeTotalNumber=[" + totalNum.TapeTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  OpticalMemoryTotalNumber=[" + totalNum.OpticalMemoryTotalNumber + "]");
                    StrgFsCommon.ESMStrgFsOutputDebugLog("  MiscTotalNumber=[" + totalNum.MiscTotalNumber + "]");
                }
                if (ctrlList != null)
                {
                    foreach (ESM_StorageController ctrl in ctrlList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageController_ctrlList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + ctrl.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + ctrl.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Model=[" + ctrl.Model + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterruptNumber=[" + ctrl.InterruptNumber + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Driver=[" + ctrl.Driver + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  DriverVersion=[" + ctrl.DriverVersion + "]");
                    }
                }
                if (scsiList != null)
                {
                    foreach (ESM_StorageSCSIDevice scsi in scsiList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageSCSIDevice_scsiList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + scsi.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  DeviceType=[" + scsi.DeviceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  DeviceTypeIndex=[" + scsi.DeviceTypeIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  ControllerIndex=[" + scsi.ControllerIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  TargetID=[" + scsi.TargetID + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  LUN=[" + scsi.LUN + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Vender=[" + scsi.Vendor + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Model=[" + scsi.Model + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  FirmwareRevision=[" + scsi.FirmwareRevision + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  SerialNumber=[" + scsi.SerialNumber + "]");
                    }
                }
                if (ideList != null)
                {
                    foreach (ESM_StorageIDEDevice ide in ideList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageIDEDevice_ideList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + ide.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  DeviceType=[" + ide.DeviceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  DeviceTypeIndex=[" + ide.DeviceTypeIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  ControllerIndex=[" + ide.ControllerIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  IDEConfiguration=[" + ide.IDEConfiguration + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Model=[" + ide.Model + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  FirmwareRevision=[" + ide.FirmwareRevision + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  SerialNumber=[" + ide.SerialNumber + "]");
                    }
                }
                if (hddList != null)
                {
                    foreach (ESM_StorageHardDisk hdd in hddList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageHardDisk_hddList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + hdd.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + hdd.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceTypeIndex=[" + hdd.InterfaceTypeIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  PNPDeviceID=[" + hdd.PNPDeviceID + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  SmartStatus=[" + hdd.SmartStatus + "]");
                    }
                }
                if (cdList != null)
                {
                    foreach (ESM_StorageCDROM cd in cdList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageCDROM_cdList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + cd.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + cd.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceTypeIndex=[" + cd.InterfaceTypeIndex + "]");
                    }
                }
                if (tapeList != null)
                {
                    foreach (ESM_StorageTape tape in tapeList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageTape_tapeList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + tape.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + tape.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceTypeIndex=[" + tape.InterfaceTypeIndex + "]");
                    }
                }
                if (optMemList != null)
                {
                    foreach (ESM_StorageOpticalMemory opt in optMemList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageOpticalMemory_optMemList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + opt.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + opt.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceTypeIndex=[" + opt.InterfaceTypeIndex + "]");
                    }
                }
                if (miscList != null)
                {
                    foreach (ESM_StorageMisc misc in miscList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageMisc_miscList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + misc.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceType=[" + misc.InterfaceType + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  InterfaceTypeIndex=[" + misc.InterfaceTypeIndex + "]");
                    }
                }
                if (lifeList != null)
                {
                    foreach (ESM_StorageLifeSpan life in lifeList)
                    {
                        StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageLifeSpan_lifeList---");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  Index=[" + life.Index + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  HDDIndex=[" + life.HDDIndex + "]");
                        StrgFsCommon.ESMStrgFsOutputDebugLog("  EnduranceRemaining=[" + life.EnduranceRemaining + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so debug output never makes the caller fail.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [ESMStorageInstanceDebugOutput()]");
            }
        }
    }
}
