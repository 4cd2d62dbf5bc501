using System;
using System.IO;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
//********************
// External Dependency
//********************
using ESM.RSGeneralInformation;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMStorageProvider
{
	public partial class ESM_StorageCommon
	{
		#region PublicFunction
		//*******************
		// Public Function
		//*******************
		//------------------------------------------------------------------------------
		// Method Name			: ESMStorageDatFileCreate
		// Function Outline		: Creates storage.dat
		// Return Value			: void
		// Argument				: [in] setActionFlg : Exe SetAction Flag
		// Exception			: throw new Exception()
		//------------------------------------------------------------------------------
		public static void ESMStorageDatFileCreate(bool setActionFlg)
		{
			// These start as null so the finally block can tell whether the file stream was
			// actually opened before closing it.
			strgDatfile instanceStorageDatFile = null;
			System.IO.FileStream instanceFileStream = null;
			BinaryFormatter instanceBinaryFormatter = null;
			try
			{
				// Only logging happens before this point. Any failure below is logged with its
				// type and message by the outer catch, which then replaces it with a generic
				// Exception.
				StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
				//*************************
				// Set SharedMemory Strage                  
				//*************************
				if (setActionFlg)
				{
					// STRG|0111|111
					ESMStorageSharedMemorySet((ushort)((ushort)ProviderFunctionTypes.ESM_STRG_SETCNF
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETTOT
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETHDDLIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETCDLIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETTAPELIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETOPTICALLIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETMISCLIST
						| (ushort)ProviderFunctionTypes.ESM_STRG_SETLIFELIST));
				}
				// This check runs after the shared-memory update, which returns on its own when
				// storageInstance is null. In that case neither shared memory nor the file
				// changes, and no exception reaches the caller.
				if (storageInstance == null)
				{
					StrgFsCommon.ESMStrgFsOutputWarningLog("<<---out--->> storageInstance is null");
					return;
				}
				// Each step has its own try so the error log names the exact step that failed. The
				// base exception is rethrown to the outer catch, which turns it into the generic
				// failure.
				try
				{
					// Instance Create
					instanceStorageDatFile = new strgDatfile(storageInstance.StorageConfig
						, storageInstance.StorageTotalNumber
						, storageInstance.StorageControllerList
						, storageInstance.StorageSCSIDeviceList
						, storageInstance.StorageIDEDeviceList
						, storageInstance.StorageHardDiskList
						, storageInstance.StorageCDROMList
						, storageInstance.StorageTapeList
						, storageInstance.StorageOpticalMemoryList
						, storageInstance.StorageMiscList
						, storageInstance.StorageLifeList);
				}
				catch (Exception ex)
				{
					StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new strgDatfile()]");
					throw ex.GetBaseException();
				}
				// FileMode.Create replaces any existing storage.dat. The old snapshot is truncated
				// as soon as this open succeeds, before serialization starts.
				try
				{
					// It opens a file.
					instanceFileStream = new FileStream(StrgFsConstant.ESM_STRG_DATFILENAME, FileMode.Create, FileAccess.Write);
				}
				catch (Exception ex)
				{
					StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new FileStream()]");
					throw ex.GetBaseException();
				}
				try
				{
					// Instance Create
					instanceBinaryFormatter = new BinaryFormatter();
				}
				catch (Exception ex)
				{
					StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new BinaryFormatter()]");
					throw ex.GetBaseException();
				}
				try
				{
					// Every object reachable from strgDatfile must be serializable. Otherwise
					// BinaryFormatter throws SerializationException, which ends up reported as the
					// generic failure.
					instanceBinaryFormatter.Serialize(instanceFileStream, instanceStorageDatFile);
				}
				catch (Exception ex)
				{
					// It serializes to file.
					StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [binaryFormatter.Serialize()]");
					throw ex.GetBaseException();
				}
				StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
				return;
			}
			catch (Exception ex)
			{
				StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
				// Callers only get this fixed message. The original exception type and text
				// survive only in the error log written just above.
				throw new Exception("Failure [ESMStorageDatFileCreate()]");
			}
			finally
			{
				// The stream is closed on success, on the early return and on every failure path,
				// so the file handle is never left open.
				if (instanceFileStream != null)
				{
					// It closes a file.
					instanceFileStream.Close();
				}
			}
		}
		#endregion
		//====================================================================
		// Method Group:
		//	[Private Function(Common)]
		//  [Private Function(Provider)]
		//====================================================================
		#region PrivateFunction
		//***************************
		// Private Function(Provider)
		//***************************
		//------------------------------------------------------------------------------
		// Method Name			: ESMStorageSharedMemoryInit
		// Function Outline		: Creates shared memory for data that occupy one instance.
		// Return Value			: void
		// Argument				: none
		// Exception			: throw new Exception()
		//------------------------------------------------------------------------------
		private static void ESMStorageSharedMemoryInit()
		{
			try
			{
				StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<---");
				// lockTaken is declared outside the inner try so the finally block releases the
				// monitor only when TryEnter actually acquired it.
				Boolean lockTaken = false;
				try
				{
					// The wait for the lock is capped at 3000 ms. On timeout a
					// SynchronizationLockException is thrown, and the matching catch below
					// rethrows it with the same type so callers can tell a lock timeout from other
					// failures.
					Monitor.TryEnter(shmLockObj, 3000, ref lockTaken);
					if (lockTaken == false)
					{
						// Locked By Other Context
						throw new SynchronizationLockException("ESMStorageSharedMemoryInit_Lock");
					}
					// This variable holds the byte size of the region being created. Each block
					// below overwrites it.
					int shmMapStuctSize = 0;
					//--------------------------------------------
					// Create storage Configuration Shared Memory
					//--------------------------------------------
					// Added strgConf(ESM_StorageConfig)
					if (shmMapStrgConf == IntPtr.Zero)
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMapStrgConf");
						// Other processes open these regions by name, so each name string here has
						// to match the readers character for character.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgConf, strgConfStructSize, "ESM_StorageConfig");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgConf, shmMapStrgConf, strgConfStructSize);
					}
					//--------------------------------------------
					// Create storage Configuration Shared Memory
					//--------------------------------------------
					// Added strgTotNum(ESM_StorageTotalNumber)
					if (shmMapStrgTotNum == IntPtr.Zero)
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMapStrgTotNum");
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgTotNum, strgTotNumStructSize, "ESM_StorageTotalNumber");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgTotNum, shmMapStrgTotNum, strgTotNumStructSize);
					}
					//-----------------------------
					// Create storage Shared Memory
					//-----------------------------
					// Added strgCtrl(ESM_StorageController)
					if ((shmMapStrgCtrl == IntPtr.Zero) && (storageInstance.StorageTotalNumber.ControllerTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-Controller[" 
							+ storageInstance.StorageTotalNumber.ControllerTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgCtrlStructSize * (int)storageInstance.StorageTotalNumber.ControllerTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgCtrl, shmMapStuctSize, "ESM_StorageContoller");
						// The view pointer stored here is the base address
						// ESMStorageSharedMemorySet writes to. While it is zero, that list is
						// never copied.
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgCtrl, shmMapStrgCtrl, shmMapStuctSize);
					}
					//-----------------------------------
					// Create storage scsi Shared Memory
					//-----------------------------------
					// Added strgScsi(ESM_StorageSCSIDevice) 
					if ((shmMapStrgScsi == IntPtr.Zero) && (storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-SCSIDevice["
							+ storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgScsiStructSize * (int)storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgScsi, shmMapStuctSize, "ESM_StorageSCSIDevice");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgScsi, shmMapStrgScsi, shmMapStuctSize);
					}
					//-----------------------------------
					// Create storage IDE Shared Memory
					//-----------------------------------
					// Added strgIde(ESM_StorageIDEDevice) 
					if ((shmMapStrgIde == IntPtr.Zero) && (storageInstance.StorageTotalNumber.IDEDeviceTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-IDEDevice["
							+ storageInstance.StorageTotalNumber.IDEDeviceTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgIdeStructSize * (int)storageInstance.StorageTotalNumber.IDEDeviceTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgIde, shmMapStuctSize, "ESM_StorageIDEDevice");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgIde, shmMapStrgIde, shmMapStuctSize);
					}
					//-----------------------------------
					// Create storage hdd Shared Memory
					//-----------------------------------
					// Added strgHdd(ESM_StorageHardDisk)
					if ((shmMapStrgHdd == IntPtr.Zero) && (storageInstance.StorageTotalNumber.HardDiskTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-HardDisk["
							+ storageInstance.StorageTotalNumber.HardDiskTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgHddStructSize * (int)storageInstance.StorageTotalNumber.HardDiskTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgHdd, shmMapStuctSize, "ESM_StorageHardDisk");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgHdd, shmMapStrgHdd, shmMapStuctSize);
					}
					//-----------------------------------
					// Create storage cd Shared Memory
					//-----------------------------------
					// Added strgCd(ESM_StorageCDROM)
					if ((shmMapStrgCd == IntPtr.Zero) && (storageInstance.StorageTotalNumber.CDROMTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-CDROM["
							+ storageInstance.StorageTotalNumber.CDROMTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgCdStructSize * (int)storageInstance.StorageTotalNumber.CDROMTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgCd, shmMapStuctSize, "ESM_StorageCDROM");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgCd, shmMapStrgCd, shmMapStuctSize);
					}
					//-----------------------------------
					// Create storage tape Shared Memory
					//-----------------------------------
					// Added strgTape(ESM_StorageTape)
					if ((shmMapStrgTape == IntPtr.Zero) && (storageInstance.StorageTotalNumber.TapeTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-Tape["
							+ storageInstance.StorageTotalNumber.TapeTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgTapeStructSize * (int)storageInstance.StorageTotalNumber.TapeTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgTape, shmMapStuctSize, "ESM_StorageTape");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgTape, shmMapStrgTape, shmMapStuctSize);
					}
					//-------------------------------------
					// storageory OpticalMemory Shared Memory
					//-------------------------------------
					// Added strgOptMem(ESM_StorageOpticalMemory) 
					if ((shmMapStrgOptMem == IntPtr.Zero) && (storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-OpticalMemory["
							+ storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgOptMemStructSize * (int)storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgOptMem, shmMapStuctSize, "ESM_StorageOpticalMemory");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgOptMem, shmMapStrgOptMem, shmMapStuctSize);
					}
					//-----------------------------------
					// storageory Misc Shared Memory
					//-----------------------------------
					// Added strgMisc(ESM_StorageMisc)
					if ((shmMapStrgMisc == IntPtr.Zero) && (storageInstance.StorageTotalNumber.MiscTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-Misc["
							+ storageInstance.StorageTotalNumber.MiscTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgMiscStructSize * (int)storageInstance.StorageTotalNumber.MiscTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgMisc, shmMapStuctSize, "ESM_StorageMisc");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgMisc, shmMapStrgMisc, shmMapStuctSize);
					}
					//-----------------------------------
					// Create Life Shared Memory
					//-----------------------------------
					// Added strgLife(ESM_StorageLifeSpan)
					if ((shmMapStrgLife == IntPtr.Zero) && (storageInstance.LifeTotalNumber != 0))
					{
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmMap-LifeSpan["
							+ storageInstance.LifeTotalNumber.ToString() + "]");
						// It defines a structure size collectively.
						shmMapStuctSize = strgLifeStructSize * (int)storageInstance.LifeTotalNumber;
						// It opens a memory-mapped file as a sharing memory.
						StrgFsCommon.ESMStrgFsCFMAP(out shmMapStrgLife, shmMapStuctSize, "ESM_StorageLifeSpan");
						StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrStrgLife, shmMapStrgLife, shmMapStuctSize);
					}
				}
				finally
				{
					// The monitor is released only if it was taken, so a timed-out TryEnter never
					// calls Monitor.Exit.
					if (lockTaken == true)
					{
						Monitor.Exit(shmLockObj);
					}
					StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
				}
			}
			catch (SynchronizationLockException ex)
			{
				StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
				// Lock timeouts keep their own exception type. Every other failure becomes a plain
				// Exception in the next catch.
				throw new SynchronizationLockException("Failure[ESMStorageSharedMemoryInit()]");
			}
			catch (Exception ex)
			{
				StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
				throw new Exception("Failure[ESMStorageSharedMemoryInit()]");
			}
		}
		//------------------------------------------------------------------------------
		// Method Name			: ESMStorageSharedMemorySet
		// Function Outline		: Copyies hoge shared memory all. 
		// Return Value			: void
		// Argument				: [in] invoker : Specifing the flag of shared memory that should update
		// Exception			: throw new Exception()
		//------------------------------------------------------------------------------
		private static void ESMStorageSharedMemorySet(ushort invoker)
		{
			try
			{
				// invoker is logged in hex so the combined flag bits can be read directly.
				StrgFsCommon.ESMStrgFsOutputDebugLog("--->>in <<--- invoker[" + invoker.ToString("X") + "]");
				Boolean lockTaken = false;
				try
				{
					// When storageInstance is null the method returns before taking the lock. The
					// finally block then sees lockTaken false and does not exit the monitor.
					if (storageInstance == null)
					{
						StrgFsCommon.ESMStrgFsOutputWarningLog("<<---out--->> storageInstance is null");
						return;
					}
					// This lock is shared with ESMStorageSharedMemoryInit, so regions are never
					// written while they are being created, and two updates never interleave.
					Monitor.TryEnter(shmLockObj, 3000, ref lockTaken);
					if (lockTaken == false)
					{
						// Locked By Other Context
						throw new SynchronizationLockException("ESMStorageSharedMemorySet_Call_["
							+ invoker.ToString("X") + "]_Lock_[" + shmLockInvoker.ToString("X") + "]");
					}
					// This records the flags of the last caller that took the lock. A caller that
					// later times out puts them in its exception message to show which update held
					// the lock.
					shmLockInvoker = invoker;
					// For each list, this pointer starts at the region's base address and steps
					// forward one structure per entry.
					IntPtr shmMapPointer = IntPtr.Zero;
					//----------------------------
					// Copy the storage Configuration
					//----------------------------
					// Added strgConf(ESM_StorageConfig)
					StorageConfigStruct instanceStorageConf;
					//----------------------------
					// Copy the storage Configuration
					//----------------------------
					// Added strgTotNum(ESM_StorageTotalNumber)
					StorageTotalNumberStruct instanceStorageTotNum;
					//--------------------
					// Copy the storage
					//--------------------
					// Added strgCtrl(ESM_StorageController)
					StorageControllerStruct instanceStorageController;
					//--------------------
					// Copy the storage scsi
					//--------------------
					// Added strgScsi(ESM_StorageSCSIDevice) 
					StorageSCSIDeviceStruct instanceStorageScsi;
					//--------------------
					// Copy the storage ide
					//--------------------
					// Added strgIde(ESM_StorageIDEDevice) 
					StorageIDEDeviceStruct instanceStorageIde;
					//--------------------
					// Copy the storage hdd
					//--------------------
					// Added strgHdd(ESM_StorageHardDisk)
					StorageHardDiskStruct instanceStorageHdd;
					//--------------------
					// Copy the storage cd
					//--------------------
					// Added strgCd(ESM_StorageCDROM)
					StorageCDROMStruct instanceStorageCd;
					//--------------------
					// Copy the storage tape
					//--------------------
					// Added strgTape(ESM_StorageTape)
					StorageTapeStruct instanceStorageTape;
					//--------------------
					// Copy the storage OpticalMemory
					//--------------------
					// Added strgOptMem(ESM_StorageOpticalMemory) 
					StorageOpticalMemoryStruct instanceStorageOptMem;
					//--------------------
					// Copy the storage Misc
					//--------------------
					// Added strgMisc(ESM_StorageMisc)
					StorageMiscStruct instanceStorageMisc;
					//--------------------
					// Copy the Life
					//--------------------
					// Added strgMisc(ESM_StorageLifeSpan)
					StorageLifeStruct instanceStorageLife;
					// Passing true to StructureToPtr frees any unmanaged data that the structure
					// previously written at the same address still refers to, so repeated updates
					// do not leak it.
					Boolean structureFlag = true;
					// Copies the storage configuration
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCNF)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETCNF)
						&& (shmPtrStrgConf != IntPtr.Zero))
					{
						// Added strgConf(ESM_StorageConfig)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgConf");
						try
						{
							// Allocates the memory, and copies all pointers.
							instanceStorageConf = new StorageConfigStruct();												
						}
						catch (Exception ex)
						{
							StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageConfigStruct()]");
							throw ex.GetBaseException();
						}
						// The single configuration object goes into the one-structure region at
						// its base address.
						instanceStorageConf.strgConf = storageInstance.StorageConfig;
						Marshal.StructureToPtr(instanceStorageConf
							, shmPtrStrgConf, structureFlag);
					}
					// Copies the storage configuration
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETTOT)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETTOT)
						&& (shmPtrStrgTotNum != IntPtr.Zero))
					{
						// Added strgTotNum(ESM_StorageTotalNumber)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgTotNum");
						try
						{
							// Allocates the memory, and copies all pointers.
							instanceStorageTotNum = new StorageTotalNumberStruct();							
						}
						catch (Exception ex)
						{
							StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageTotalNumberStruct()]");
							throw ex.GetBaseException();
						}
						// Both the device totals and the life-span total go into this one
						// structure. Readers therefore get all the counts from a single region.
						instanceStorageTotNum.strgTotNum = storageInstance.StorageTotalNumber;
						instanceStorageTotNum.lifeTotNum = storageInstance.LifeTotalNumber;
						Marshal.StructureToPtr(instanceStorageTotNum
									, shmPtrStrgTotNum, structureFlag);
					}
					// Copies the storage shard memory of storage.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETCTRLIST)
						&& (shmPtrStrgCtrl != IntPtr.Zero))
					{
						// Added strgCtrl(ESM_StorageController)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgCtrl["
							+ storageInstance.StorageTotalNumber.ControllerTotalNumber.ToString() + "]");
						// Writing always restarts at the base address, so each update overwrites
						// the entries in list order. Entry i lands at base + i ×
						// strgCtrlStructSize; for example, the third controller sits at base + 2 ×
						// size.
						shmMapPointer = shmPtrStrgCtrl;
						// The number of structures written equals the list's length. Readers rely
						// on the count in the total-number region to know how many entries to
						// read.
						foreach (ESM_StorageController instanceStorageControllerInList in storageInstance.StorageControllerList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageController = new StorageControllerStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageControllerStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageController.strgCtrl = instanceStorageControllerInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageController
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								// The address is computed as a 64-bit value so the sum cannot
								// overflow an int before it becomes an IntPtr.
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgCtrlStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage scsi.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETSCSILIST)
						&& (shmPtrStrgScsi != IntPtr.Zero))
					{
						// Added strgScsi(ESM_StorageSCSIDevice) 
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgScsi["
							+ storageInstance.StorageTotalNumber.SCSIDeviceTotalNumber.ToString() + "]");
						// The same layout applies here: entry i of the SCSI list is written at
						// shmPtrStrgScsi + i × strgScsiStructSize.
						shmMapPointer = shmPtrStrgScsi;
						foreach (ESM_StorageSCSIDevice instanceStorageScsiInList in storageInstance.StorageSCSIDeviceList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageScsi = new StorageSCSIDeviceStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageSCSIDeviceStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageScsi.strgScsi = instanceStorageScsiInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageScsi
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgScsiStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage ide.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETIDELIST)
						&& (shmPtrStrgIde != IntPtr.Zero))
					{
						// Added strgIde(ESM_StorageIDEDevice) 
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgIde["
							+ storageInstance.StorageTotalNumber.IDEDeviceTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgIde;
						foreach (ESM_StorageIDEDevice instanceStorageIdeInList in storageInstance.StorageIDEDeviceList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageIde = new StorageIDEDeviceStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageIDEDeviceStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageIde.strgIde = instanceStorageIdeInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageIde
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgIdeStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage hdd.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETHDDLIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETHDDLIST)
						&& (shmPtrStrgHdd != IntPtr.Zero))
					{
						// Added strgHdd(ESM_StorageHardDisk)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgHdd["
							+ storageInstance.StorageTotalNumber.HardDiskTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgHdd;
						foreach (ESM_StorageHardDisk instanceStorageHddInList in storageInstance.StorageHardDiskList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageHdd = new StorageHardDiskStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageHardDiskStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageHdd.strgHdd = instanceStorageHddInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageHdd
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgHddStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage cd.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETCDLIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETCDLIST)
						&& (shmPtrStrgCd != IntPtr.Zero))
					{
						// Added strgCd(ESM_StorageCDROM)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgCd["
							+ storageInstance.StorageTotalNumber.CDROMTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgCd;
						foreach (ESM_StorageCDROM instanceStorageCdInList in storageInstance.StorageCDROMList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageCd = new StorageCDROMStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageCDROMStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageCd.strgCd = instanceStorageCdInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageCd
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgCdStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage tape.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETTAPELIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETTAPELIST)
						&& (shmPtrStrgTape != IntPtr.Zero))
					{
						// Added strgTape(ESM_StorageTape)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgTape["
							+ storageInstance.StorageTotalNumber.TapeTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgTape;
						foreach (ESM_StorageTape instanceStorageTapeInList in storageInstance.StorageTapeList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageTape = new StorageTapeStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageTapeStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageTape.strgTape = instanceStorageTapeInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageTape
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgTapeStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage opticalmemory.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETOPTICALLIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETOPTICALLIST)
						&& (shmPtrStrgOptMem != IntPtr.Zero))
					{
						// Added strgOptMem(ESM_StorageOpticalMemory) 
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgOptMem["
							+ storageInstance.StorageTotalNumber.OpticalMemoryTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgOptMem;
						foreach (ESM_StorageOpticalMemory instanceStorageOptMemInList in storageInstance.StorageOpticalMemoryList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageOptMem = new StorageOpticalMemoryStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageOpticalMemoryStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageOptMem.strgOptMem = instanceStorageOptMemInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageOptMem
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgOptMemStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of storage misc.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETMISCLIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETMISCLIST)
						&& (shmPtrStrgMisc != IntPtr.Zero))
					{
						// Added strgMisc(ESM_StorageMisc)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgMisc["
							+ storageInstance.StorageTotalNumber.MiscTotalNumber.ToString() + "]");
						shmMapPointer = shmPtrStrgMisc;
						foreach (ESM_StorageMisc instanceStorageMiscInList in storageInstance.StorageMiscList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageMisc = new StorageMiscStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageMiscStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageMisc.strgMisc = instanceStorageMiscInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageMisc
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgMiscStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
					// Copies the storage shard memory of Life.
					if (((invoker & (ushort)ProviderFunctionTypes.ESM_STRG_SETLIFELIST)
						== (ushort)ProviderFunctionTypes.ESM_STRG_SETLIFELIST)
						&& (shmPtrStrgLife != IntPtr.Zero))
					{
						// Added strgMisc(ESM_StorageLifeSpan)
						StrgFsCommon.ESMStrgFsOutputDebugLog(" shmPtrStrgLife["
							+ storageInstance.LifeTotalNumber.ToString() + "]");
						// Life-span entries follow the same layout, with the region sized by
						// LifeTotalNumber when it was created.
						shmMapPointer = shmPtrStrgLife;
						foreach (ESM_StorageLifeSpan instanceStorageLifeInList in storageInstance.StorageLifeList)
						{
							// Store the value in a structure
							try
							{
								instanceStorageLife = new StorageLifeStruct();								
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new StorageLifeStruct()]");
								throw ex.GetBaseException();
							}
							instanceStorageLife.strgLife = instanceStorageLifeInList;
							// It copies a structure to shared memory.
							Marshal.StructureToPtr(instanceStorageLife
								, shmMapPointer, structureFlag);
							// It advances a shared memory pointer.
							try
							{
								shmMapPointer = new IntPtr(shmMapPointer.ToInt64() + strgLifeStructSize);
							}
							catch (Exception ex)
							{
								StrgFsCommon.ESMStrgFsOutputErrorLog("Failure [new IntPtr()]");
								throw ex.GetBaseException();
							}
						}
					}
				}
				finally
				{
					// Release happens in finally, so an exception from StructureToPtr or from
					// pointer arithmetic still frees the lock for the next caller.
					if (lockTaken == true)
					{
						Monitor.Exit(shmLockObj);
					}
				}
				// This exit log is written only when the method completes without an exception.
				// The early null return skips it as well.
				StrgFsCommon.ESMStrgFsOutputDebugLog("<<---out--->>");
			}
			catch (SynchronizationLockException ex)
			{
				StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
				// Both catch blocks discard the detailed message after logging it. The caller sees
				// only the method name and the exception type.
				throw new SynchronizationLockException("Failure[ESMStorageSharedMemorySet()]");
			}
			catch (Exception ex)
			{
				StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);
				throw new Exception("Failure[ESMStorageSharedMemorySet()]");
			}
		}
		#endregion
	}
}
