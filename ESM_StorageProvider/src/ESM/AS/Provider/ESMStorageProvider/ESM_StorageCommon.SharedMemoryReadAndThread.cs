/*
 * Copies storage inventory data from Win32 shared-memory views into the shared storageInstance,
 * unmaps those views, and starts and stops the background watch thread. ESMStorageSharedMemoryGet
 * and ESMStorageSharedMemoryDestroy both wait up to 3 seconds for shmLockObj before they touch the
 * static view pointers and mapping handles. The read is driven by a bitmask of
 * ProviderFunctionTypes flags. Each set bit copies one section, and the device lists take their
 * lengths from the counts that the totals section stores. ESMStorageCreateThread builds
 * storageInstance and then runs ESMStorageWatch on a new thread, but only while storageThread is
 * null. ESMStorageThreadExit clears storageThreadRunning, aborts and joins the thread, and then
 * nulls storageThread so that a new thread can be created later.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ESM.AS.Provider.ESMStrgFsCommon;


namespace ESM.AS.Provider.ESMStorageProvider
{
    public partial class ESM_StorageCommon
    {
        /// <summary>
        /// Copies the sections selected by the invoker bits from the mapped views into
        /// storageInstance while holding shmLockObj. Every failure is logged and rethrown as a new
        /// exception that carries only the method name. A lock timeout surfaces as
        /// SynchronizationLockException and anything else as a plain Exception; the original type
        /// and message reach only the error log.
        /// </summary>
        private static void ESMStorageSharedMemoryGet(ushort invoker)
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<--- invoker[" + invoker.ToString("X") + "]");
                // SMlock records whether TryEnter actually took the lock. The finally block
                // therefore exits the monitor only when this call holds it, because Monitor.Exit
                // on a lock that is not held would itself throw SynchronizationLockException.
                bool SMlock = false;

                try
                {
                    // This check runs before the lock is taken. Returning here still runs the
                    // finally block, which logs the exit but releases nothing because SMlock is
                    // still false.
                    if (storageInstance == null)
                    {
                        StrgFsCommon.ESMStrgFsOutputWarningLog("<<---out--->> storageInstance is null");
                        return;
                    }

                    // Waits at most 3000 ms. On timeout, the exception text names this caller's
                    // invoker and also shmLockInvoker, which holds the bits of the last caller
                    // that acquired the lock, so the log shows which request is likely still
                    // holding it.
                    Monitor.TryEnter(shmLockObj, 3000, ref SMlock);
                    if (!SMlock)
                        throw new SynchronizationLockException("ESMStorageSharedMemoryGet_Call_[" + invoker.ToString("X") + "]_Lock_[" + shmLockInvoker.ToString("X") + "]");
                    // Recorded only after the lock is held, so the value always belongs to a
                    // caller that really acquired it.
                    shmLockInvoker = invoker;

                    // turnPtr walks one mapped array at a time. It is reset to the base of each
                    // section's view before that section's loop, so sections never affect each
                    // other's addresses.
                    IntPtr turnPtr = IntPtr.Zero;
                    StorageConfigStruct st_strgConfInfo;
                    StorageTotalNumberStruct st_strgTotalInfo;
                    StorageControllerStruct st_strgCtrl;
                    StorageSCSIDeviceStruct st_strgSCSI;
                    StorageIDEDeviceStruct st_strgIDE;
                    StorageHardDiskStruct st_strgHdd;
                    StorageCDROMStruct st_strgCd;
                    StorageTapeStruct st_strgTape;
                    StorageOpticalMemoryStruct st_strgOptMem;
                    StorageMiscStruct st_strgMisc;
                    StorageLifeStruct st_strgLife;
                    // Each list starts as null and is built locally. It is handed to
                    // storageInstance only after its loop finishes, so an exception part-way
                    // through leaves the previous list in place instead of a partial one.
                    List<ESM_StorageController> storageController = null;
                    List<ESM_StorageSCSIDevice> storageSCSI = null;
                    List<ESM_StorageIDEDevice> storageIDE = null;
                    List<ESM_StorageHardDisk> storageHardDisk = null;
                    List<ESM_StorageCDROM> storageCDROM = null;
                    List<ESM_StorageTape> storageTape = null;
                    List<ESM_StorageOpticalMemory> storageOptMemory = null;
                    List<ESM_StorageMisc> storageMisc = null;
                    List<ESM_StorageLifeSpan> storageLife = null;

                    // invoker is treated as a bitmask, and a section is read only when every bit
                    // of its flag is set. One call can therefore refresh several sections; for
                    // example, SETTOT | SETCTRLIST refreshes the counts and then the controller
                    // list. A zero view pointer, whether never mapped or cleared by
                    // ESMStorageSharedMemoryDestroy, skips the section silently and keeps the old
                    // value.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCNF) == (ushort)ProviderFunctionTypes.ESM_STRG_SETCNF)
                    {
                        if (shmPtrStrgConf != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgConf");
                            // Marshal.PtrToStructure copies the view contents into a new managed
                            // struct. storageInstance therefore holds a snapshot that later writes
                            // to the shared memory do not change until the next call.
                            st_strgConfInfo = (StorageConfigStruct)Marshal.PtrToStructure(shmPtrStrgConf, typeof(StorageConfigStruct));
                            storageInstance.StorageConfig = st_strgConfInfo.strgConf;
                        }
                    }

                    // This section must come before the list sections, because their loop bounds
                    // come from StorageTotalNumber and LifeTotalNumber. When SETTOT is in the same
                    // call, the lists are read with the fresh counts; otherwise they use whatever
                    // counts an earlier call stored.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETTOT) == (ushort)ProviderFunctionTypes.ESM_STRG_SETTOT)
                    {
                        if (shmPtrStrgTotNum != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgTotNum");
                            st_strgTotalInfo = (StorageTotalNumberStruct)Marshal.PtrToStructure(shmPtrStrgTotNum, typeof(StorageTotalNumberStruct));
                            storageInstance.StorageTotalNumber = st_strgTotalInfo.strgTotNum;
                            // The lifespan count is stored separately from StorageTotalNumber and
                            // later bounds the lifespan section.
                            storageInstance.LifeTotalNumber = st_strgTotalInfo.lifeTotNum;
                        }
                    }

                    // The controller list is read as a packed array of StorageControllerStruct
                    // starting at the base of its view.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST)
                    {
                        if (shmPtrStrgCtrl != IntPtr.Zero)
                        {
                            // The count is logged before the walk, so any later failure while
                            // reading the view can be matched to the number of elements that was
                            // attempted.
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgCtrl[" + storageInstance.StorageTotalNumber.ControllerTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgCtrl;
                            try
                            {
                                storageController = new List<ESM_StorageController>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageController>()]");
                                // Each inner catch logs which step failed and rethrows the
                                // innermost exception. The outer catch then logs it again and
                                // replaces it with the generic failure exception.
                                throw e.GetBaseException();
                            }
                            // Elements are read back to back. With a count of 3 and a stride S
                            // from strgCtrlStructSize, structs are read at base, base+S and
                            // base+2S. A count of 0 produces an empty list, which still replaces
                            // the previous list.
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.ControllerTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgCtrl = new StorageControllerStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageControllerStruct()]");
                                    throw e.GetBaseException();
                                }
                                // Only the strgCtrl member of each marshalled struct is kept in
                                // the list.
                                st_strgCtrl = (StorageControllerStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageControllerStruct));

                                storageController.Add(st_strgCtrl.strgCtrl);
                                try
                                {
                                    // The address is advanced with Int64 arithmetic so the step
                                    // works for 32-bit and 64-bit pointers. The stride comes from
                                    // strgCtrlStructSize, not from the struct type, so that field
                                    // must equal the element size used in the view.
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgCtrlStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            // The list is assigned only after every element has been read, per the
                            // rule above.
                            storageInstance.StorageControllerList = storageController;
                        }
                    }

                    // Uses the same walk as the controllers, with SCSIDeviceTotalNumber as the
                    // count and strgScsiStructSize as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST)
                    {
                        if (shmPtrStrgScsi != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgScsi[" + storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgScsi;
                            try
                            {
                                storageSCSI = new List<ESM_StorageSCSIDevice>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageSCSIDevice>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgSCSI = new StorageSCSIDeviceStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageSCSIDeviceStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgSCSI = (StorageSCSIDeviceStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageSCSIDeviceStruct));

                                storageSCSI.Add(st_strgSCSI.strgScsi);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgScsiStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageSCSIDeviceList = storageSCSI;
                        }
                    }

                    // Uses the same walk, with IDEDeviceTotalNumber as the count and
                    // strgIdeStructSize as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST)
                    {
                        if (shmPtrStrgIde != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgIde[" + storageInstance.StorageTotalNumber.IDEDeviceTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgIde;
                            try
                            {
                                storageIDE = new List<ESM_StorageIDEDevice>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageIDEDevice>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.IDEDeviceTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgIDE = new StorageIDEDeviceStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageIDEDeviceStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgIDE = (StorageIDEDeviceStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageIDEDeviceStruct));

                                storageIDE.Add(st_strgIDE.strgIde);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgIdeStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageIDEDeviceList = storageIDE;
                        }
                    }

                    // Uses the same walk, with HardDiskTotalNumber as the count and
                    // strgHddStructSize as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETHDDLIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETHDDLIST)
                    {
                        if (shmPtrStrgHdd != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgHdd[" + storageInstance.StorageTotalNumber.HardDiskTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgHdd;
                            try
                            {
                                storageHardDisk = new List<ESM_StorageHardDisk>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageHardDisk>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.HardDiskTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgHdd = new StorageHardDiskStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageHardDiskStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgHdd = (StorageHardDiskStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageHardDiskStruct));

                                storageHardDisk.Add(st_strgHdd.strgHdd);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgHddStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageHardDiskList = storageHardDisk;
                        }
                    }

                    // Uses the same walk, with CDROMTotalNumber as the count and strgCdStructSize
                    // as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCDLIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETCDLIST)
                    {
                        if (shmPtrStrgCd != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgCd[" + storageInstance.StorageTotalNumber.CDROMTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgCd;
                            try
                            {
                                storageCDROM = new List<ESM_StorageCDROM>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageCDROM>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.CDROMTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgCd = new StorageCDROMStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageCDROMStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgCd = (StorageCDROMStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageCDROMStruct));

                                storageCDROM.Add(st_strgCd.strgCd);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgCdStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageCDROMList = storageCDROM;
                        }
                    }

                    // Uses the same walk, with TapeTotalNumber as the count and strgTapeStructSize
                    // as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETTAPELIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETTAPELIST)
                    {
                        if (shmPtrStrgTape != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgTape[" + storageInstance.StorageTotalNumber.TapeTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgTape;
                            try
                            {
                                storageTape = new List<ESM_StorageTape>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageTape>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.TapeTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgTape = new StorageTapeStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageTapeStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgTape = (StorageTapeStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageTapeStruct));

                                storageTape.Add(st_strgTape.strgTape);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgTapeStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageTapeList = storageTape;
                        }
                    }

                    // Uses the same walk, with OpticalMemoryTotalNumber as the count and
                    // strgOptMemStructSize as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETOPTICALLIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETOPTICALLIST)
                    {
                        if (shmPtrStrgOptMem != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgOptMem[" + storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgOptMem;
                            try
                            {
                                storageOptMemory = new List<ESM_StorageOpticalMemory>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageOpticalMemory>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgOptMem = new StorageOpticalMemoryStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageOpticalMemoryStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgOptMem = (StorageOpticalMemoryStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageOpticalMemoryStruct));

                                storageOptMemory.Add(st_strgOptMem.strgOptMem);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgOptMemStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageOpticalMemoryList = storageOptMemory;
                        }
                    }

                    // Uses the same walk, with MiscTotalNumber as the count and strgMiscStructSize
                    // as the stride.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETMISCLIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETMISCLIST)
                    {
                        if (shmPtrStrgMisc != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgMisc[" + storageInstance.StorageTotalNumber.MiscTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgMisc;
                            try
                            {
                                storageMisc = new List<ESM_StorageMisc>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageMisc>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.StorageTotalNumber.MiscTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgMisc = new StorageMiscStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageMiscStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgMisc = (StorageMiscStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageMiscStruct));

                                storageMisc.Add(st_strgMisc.strgMisc);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgMiscStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageMiscList = storageMisc;
                        }
                    }

                    // Here the count is LifeTotalNumber, which comes from the lifeTotNum field of
                    // the totals struct rather than from StorageTotalNumber. The stride is
                    // strgLifeStructSize.
                    if ((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETLIFELIST) == (ushort)ProviderFunctionTypes.ESM_STRG_SETLIFELIST)
                    {
                        if (shmPtrStrgLife != IntPtr.Zero)
                        {
                            StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgLife[" + storageInstance.LifeTotalNumber.ToString() + "]");
                            turnPtr = shmPtrStrgLife;
                            try
                            {
                                storageLife = new List<ESM_StorageLifeSpan>();
                            }
                            catch (Exception e)
                            {
                                StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new List<ESMStorageLifeSpan>()]");
                                throw e.GetBaseException();
                            }
                            for (ushort loop = 0; loop < storageInstance.LifeTotalNumber; loop++)
                            {
                                try
                                {
                                    st_strgLife = new StorageLifeStruct();
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageLifeStruct()]");
                                    throw e.GetBaseException();
                                }
                                st_strgLife = (StorageLifeStruct)Marshal.PtrToStructure(turnPtr, typeof(StorageLifeStruct));

                                storageLife.Add(st_strgLife.strgLife);
                                try
                                {
                                    turnPtr = new IntPtr(turnPtr.ToInt64() + strgLifeStructSize);
                                }
                                catch (Exception e)
                                {
                                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
                                    throw e.GetBaseException();
                                }
                            }
                            storageInstance.StorageLifeList = storageLife;
                        }
                    }
                }
                finally
                {
                    // Releases the monitor on every exit path, including the early return and
                    // thrown exceptions, but only if this call acquired it.
                    if (SMlock)
                        Monitor.Exit(shmLockObj);
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
                }
            }
            catch (SynchronizationLockException e)
            {
                // This catch is kept apart from the general one so that a lock timeout still
                // reaches the caller as a SynchronizationLockException and can be told apart from
                // other failures.
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new SynchronizationLockException("Failure[ESMStorageSharedMemoryGet()]");
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                // The replacement exception has no inner exception, so the cause is only in the
                // log written just above.
                throw new Exception("Failure[ESMStorageSharedMemoryGet()]");
            }
        }

        /// <summary>
        /// Unmaps each shared-memory view, closes its mapping handle and zeroes both fields. After
        /// that, a second call skips every section, and later ESMStorageSharedMemoryGet calls skip
        /// the sections instead of reading from unmapped addresses.
        /// </summary>
        private static void ESMStorageSharedMemoryDestroy()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
                bool SMlock = false;
                bool SMret = false;

                try
                {
                    // Uses the same 3000 ms wait as the read path, so teardown waits for a read
                    // that is under way to finish before it unmaps. If the wait times out, the
                    // event is logged at debug level and the teardown continues.
                    Monitor.TryEnter(shmLockObj, 3000, ref SMlock);
                    if (!SMlock)
                        StrgFsCommon.ESMStrgFsOutputDebugLog("ESMStorageSharedMemoryDestroy_Lock");

                    // The guard tests the mapping handle. The view pointer is unmapped first and
                    // then the handle is closed, and each field is zeroed right after its own
                    // call.
                    if (shmMapStrgConf != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgConf);
                        shmPtrStrgConf = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgConf);
                        shmMapStrgConf = IntPtr.Zero;
                    }

                    if (shmMapStrgTotNum != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgTotNum);
                        shmPtrStrgTotNum = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgTotNum);
                        shmMapStrgTotNum = IntPtr.Zero;
                    }

                    if (shmMapStrgCtrl != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgCtrl);
                        shmPtrStrgCtrl = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgCtrl);
                        shmMapStrgCtrl = IntPtr.Zero;
                    }

                    if (shmMapStrgScsi != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgScsi);
                        shmPtrStrgScsi = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgScsi);
                        shmMapStrgScsi = IntPtr.Zero;
                    }

                    if (shmMapStrgIde != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgIde);
                        shmPtrStrgIde = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgIde);
                        shmMapStrgIde = IntPtr.Zero;
                    }

                    if (shmMapStrgHdd != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgHdd);
                        shmPtrStrgHdd = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgHdd);
                        shmMapStrgHdd = IntPtr.Zero;
                    }

                    if (shmMapStrgCd != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgCd);
                        shmPtrStrgCd = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgCd);
                        shmMapStrgCd = IntPtr.Zero;
                    }

                    if (shmMapStrgTape != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgTape);
                        shmPtrStrgTape = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgTape);
                        shmMapStrgTape = IntPtr.Zero;
                    }

                    if (shmMapStrgOptMem != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgOptMem);
                        shmPtrStrgOptMem = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgOptMem);
                        shmMapStrgOptMem = IntPtr.Zero;
                    }

                    if (shmMapStrgMisc != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgMisc);
                        shmPtrStrgMisc = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgMisc);
                        shmMapStrgMisc = IntPtr.Zero;
                    }

                    if (shmMapStrgLife != IntPtr.Zero)
                    {
                        SMret = StrgFsWin32.UnmapViewOfFile(shmPtrStrgLife);
                        shmPtrStrgLife = IntPtr.Zero;
                        SMret = StrgFsWin32.CloseHandle(shmMapStrgLife);
                        shmMapStrgLife = IntPtr.Zero;
                    }
                }
                catch (Exception e)
                {
                    // Logs the thread's last Win32 error code next to the failure, then rethrows
                    // the innermost exception to the outer catch, which wraps it.
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure GetLastError[" + StrgFsWin32.GetLastError().ToString() + "]");
                    throw e.GetBaseException();
                }
                finally
                {
                    if (SMlock)
                        Monitor.Exit(shmLockObj);
                    StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
                }
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure[ESMStorageSharedMemoryDestroy()]");
            }
        }

        /// <summary>
        /// Creates storageInstance and starts ESMStorageWatch on a dedicated thread, at most once
        /// while storageThread is set. The handled failure cases (thread already created, not
        /// running as a service, instance or thread creation failed) each log an error and return
        /// without throwing. Only an unexpected exception escapes, as a generic Exception.
        /// </summary>
        public static void ESMStorageCreateThread()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");

                if (storageThread == null)
                {
                    StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_STRG);

                    // serviceMode is a static field and is assigned before the check, so it keeps
                    // the result even when this call returns early.
                    serviceMode = StrgFsCommon.ESMStrgFsGetServiceMode();
                    if (serviceMode == false)
                    {
                        StrgFsCommon.ESMStrgFsOutputErrorLog("Failure CreateThread Not Service");
                        return;
                    }

                    try
                    {
                        // The instance is built before the thread exists, so ESMStorageWatch never
                        // starts without one.
                        ESMStorageCreateInstance();
                    }
                    catch (Exception e)
                    {
                        StrgFsCommon.ESMStrgFsOutputErrorLog("Failure ESMStorageCreateInstance");
                        StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                        // Cleared so that no partly built instance remains.
                        // ESMStorageSharedMemoryGet then returns at its null check instead of
                        // filling it.
                        storageInstance = null;
                        return;
                    }

                    try
                    {
                        storageThread = new Thread(new ThreadStart(ESMStorageWatch));
                    }
                    catch (Exception e)
                    {
                        StrgFsCommon.ESMStrgFsOutputErrorLog("Failure CreateThread");
                        StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                        // If the Thread object cannot be created, storageInstance stays set and
                        // storageThread stays null. A later call therefore runs
                        // ESMStorageCreateInstance again.
                        return;
                    }

                    // Set before Start, so the flag is already true when ESMStorageWatch begins
                    // running on the new thread.
                    storageThreadRunning = true;
                    storageThread.Start();
                }
                else
                {
                    // A second call while the thread reference is set only logs the error and
                    // leaves the running thread untouched.
                    StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [Thread Created]");
                    return;
                }

                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageCreateThread()]");
            }
        }

        /// <summary>
        /// Calls ESMStorageDatFileCreate(false) first, then stops the watch thread. It polls up to
        /// 50 times, 100 ms apart (about 5 seconds), waiting for the thread to be in WaitSleepJoin.
        /// The finally block clears storageThread whatever the outcome, so ESMStorageCreateThread
        /// can start a new thread afterwards.
        /// </summary>
        public static void ESMStorageThreadExit()
        {
            try
            {
                StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");

                ESMStorageDatFileCreate(false);

                int loop;
                if (storageThread != null)
                {
                    // The loop starts at 1 so the 50th check can be recognised as the last one.
                    for (loop = 1; loop <= 50; loop++)
                    {
                        // The abort is issued only while the thread is blocked in a wait, sleep or
                        // join, and Join then blocks until the thread has ended. For example, if
                        // the thread first reaches WaitSleepJoin on the 4th check, about 300 ms of
                        // polling sleeps come before the abort.
                        if (storageThread.ThreadState == ThreadState.WaitSleepJoin)
                        {
                            storageThreadRunning = false;
                            StrgFsCommon.ESMStrgFsOutputDebugLog("storageThread.Abort");
                            storageThread.Abort();
                            StrgFsCommon.ESMStrgFsOutputDebugLog("storageThread.Join");
                            storageThread.Join();
                            break;
                        }
                        else if (loop == 50)
                        {
                            // On the 50th check, after 49 sleeps of 100 ms (about 4.9 s), the
                            // thread is not aborted. Only the running flag is cleared, and the
                            // reference is dropped in the finally block.
                            StrgFsCommon.ESMStrgFsOutputErrorLog("Failure storageThread Forcing End");
                            storageThreadRunning = false;
                            break;
                        }
                        // Runs only after a check that did not stop the thread; both stopping
                        // branches break out of the loop first.
                        Thread.Sleep(100);
                    }
                }
                StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
            }
            catch (Exception e)
            {
                StrgFsCommon.ESMStrgFsOutputErrorLog(e.GetType().FullName + ":" + e.Message);
                throw new Exception("Failure [ESMStorageThreadExit()]");
            }
            finally
            {
                // Runs even when an exception is being rethrown, so the thread reference is always
                // released and the info log always records the end.
                storageThread = null;
                StrgFsCommon.ESMStrgFsOutputInfoLog("StrgThread End");
            }
        }
    }
}
