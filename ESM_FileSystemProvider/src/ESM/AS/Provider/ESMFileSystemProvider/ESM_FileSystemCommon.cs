/*
 * Keeps one process-wide snapshot of the machine's logical disks and a monitoring configuration,
 * and hands it to callers. Each disk entry holds its capacity, free space, thresholds and a
 * free-space status. At creation the snapshot is restored from a binary data file, or built fresh
 * from WMI Win32_LogicalDisk with default thresholds, and then copied into three named
 * shared-memory blocks. In service mode a background thread rescans every MonitorCycle seconds
 * through ESMFileSysInfoJudge, raises reports on status or disk-set changes, republishes the
 * blocks and rewrites the data file. Two static monitors, each taken with a three-second timeout,
 * serialize the work: instLockObj for instance access and settings, shmLockObj for every
 * shared-memory operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Security.Permissions;
using ESM.AS.Provider.ESMStrgFsCommon;

namespace ESM.AS.Provider.ESMFileSystemProvider
{
    /// <summary>
    /// Single instance reached through the static fileSysInstance; the private constructor means
    /// only ESMFileSysCreateInstance makes one. The three public fields are mostly replaced whole
    /// by restore, rescan and shared-memory reads; ESMFileSysCommonSetting is the place that edits
    /// them in place, changing MonitorCycle or one entry's thresholds.
    /// </summary>
    public class ESM_FileSystemCommon
    {
        /*********************************************************************/
        /*  Value                                                            */
        /*********************************************************************/
        //ESMFileSystem static instance
        private static ESM_FileSystemCommon fileSysInstance = null;

        //ESMFileSystem class
        public List<ESM_FileSystem> fileSystemInstanceList;
        /// <summary>
        /// Number of entries in fileSystemInstanceList, stored as UInt16. It sizes the disk-record
        /// shared-memory block and bounds the loop that reads records back, so it must be updated
        /// whenever the list length changes.
        /// </summary>
        public ESM_FileSystemTotalNumber fileSystemTotalNumber;
        /// <summary>
        /// Monitoring configuration; MonitorCycle is the watch thread's sleep time in seconds, read
        /// afresh on every pass.
        /// </summary>
        public ESM_FileSystemConfig fileSystemConfig;

        //structSize
        private static int fsStructSize = Marshal.SizeOf(typeof(FileSysStruct));
        /// <summary>
        /// Marshalled sizes of the three structs; each sizes its mapping, and fsStructSize is also
        /// the stride between consecutive disk records in the disk block, so every reader and
        /// writer of these named blocks must agree on the struct layouts.
        /// </summary>
        private static int fsConfStructSize = Marshal.SizeOf(typeof(FileSysConfigStruct));
        private static int fsTotNumStructSize = Marshal.SizeOf(typeof(FileSysTotalNumberStruct));

        //shared memory
        private static IntPtr shmMapFs = IntPtr.Zero;
        /// <summary>
        /// Each block is a pair of mapping handle and mapped view pointer. A non-zero handle tells
        /// ESMFileSysSharedMemoryInit the block already exists, and ESMFileSysSharedMemoryDestroy
        /// zeroes both so a later Init rebuilds it, possibly at a new size.
        /// </summary>
        private static IntPtr shmPtrFs = IntPtr.Zero;
        private static IntPtr shmMapFsConfig = IntPtr.Zero;
        private static IntPtr shmPtrFsConfig = IntPtr.Zero;
        private static IntPtr shmMapFsTotalNumber = IntPtr.Zero;
        private static IntPtr shmPtrFsTotalNumber = IntPtr.Zero;
        /// <summary>
        /// Guards Init, Set, Get and Destroy of the shared-memory blocks; every user waits at most
        /// 3000 ms for it.
        /// </summary>
        private static object shmLockObj = new object();
        /// <summary>
        /// Bitmask of the last caller that took shmLockObj, kept only so a timeout message can show
        /// who held the lock.
        /// </summary>
        private static UInt16 shmLockInvoker = 0;
        /// <summary>
        /// Guards ESMFileSysGetInstance(UInt16) and ESMFileSysCommonSetting so a rescan or
        /// shared-memory refresh and a settings change never interleave.
        /// </summary>
        private static object instLockObj = new object();
        /// <summary>
        /// Last invoker value that took instLockObj, used only in the timeout message.
        /// </summary>
        private static UInt16 instLockInvoker = 0;
        

        //Thread flag
        private static Thread fileSysThread = null;
        /// <summary>
        /// Refreshed from ESMStrgFsGetServiceMode in InitProvider, CreateThread and GetThreadSts.
        /// When true, callers read the blocks that the watch thread keeps current and status
        /// changes raise reports; when false, callers rescan the disks themselves and no reports
        /// are raised.
        /// </summary>
        private static bool serviceMode = false;
        /// <summary>
        /// Loop condition of ESMFileSysWatch; set true just before the thread starts and cleared by
        /// ESMFileSysThreadExit, so a thread that is not aborted ends after its current sleep.
        /// </summary>
        private static bool running = false;

        //Resource strings
        private static System.Resources.ResourceManager rm = ESM_FileSystemProvider.Properties.Resources.ResourceManager;

        //Default configuration
        private const int FS_DEF_MONITOR_CYCLE = 60;
        /// <summary>
        /// Monitor cycle bounds in seconds, with 60 as the default; ESMFileSysSetDefConfig copies
        /// all three into the config object as MonitorCycleDefault, MonitorCycleMax and
        /// MonitorCycleMin.
        /// </summary>
        internal const int FS_DEF_MAX_MONITOR_CYCLE = 3600;
        internal const int FS_DEF_MIN_MONITOR_CYCLE = 10;

        //Setting types
        internal const int FS_CFG_MONITOR_CYCLE = 17;
        /// <summary>
        /// Type codes matched by the switch in ESMFileSysCommonSetting; the warning and fatal codes
        /// share one branch and are told apart inside it.
        /// </summary>
        internal const int FS_CFG_MONITOR_THRESHOLD = 18;
        internal const int FS_CFG_WARNING_THRESHOLD = 19;
        internal const int FS_CFG_FATAL_THRESHOLD = 20;

        //Event IDs
        private const uint EVENTID_FREEBLK_FATAL = 3221488616u;
        /// <summary>
        /// Event IDs that ESMFileSysAlert matches to pick the parameter array and resource strings;
        /// any other value produces only the debug log.
        /// </summary>
        private const uint EVENTID_FREEBLK_WARNING = 2147746793u;
        private const uint EVENTID_FREEBLK_NORMAL = 1074004970u;
        private const uint EVENTID_CONFIGURATION_CHANGE = 1074005968u;

        //Reporting
        private const string FS_EVENT_SOURCE = "ESMFSService";
        /// <summary>
        /// Event source and category strings passed unchanged with every report.
        /// </summary>
        private const string FILE_SYS_CATEGORY = "File System";

        /*********************************************************************/
        /*  Name : Constructor/Destructor                                    */
        /*  Detail : This class can be instantiated only from within the class*/
        /*           class to prevent external instantiation  */
        /*********************************************************************/
        private ESM_FileSystemCommon()
        {
            // Logs the load, then calls SetDllDirectory with an empty string; the result is only
            // logged, and false does not stop construction.
            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(new string[] { "FSProvider loaded" });

            bool ret = StrgFsWin32.SetDllDirectory("");
            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(new string[] { "SetDllDirectory is " + ret.ToString() });
        }

        /// <summary>
        /// Finalizer that reloads all three parts from shared memory (7 selects bits 0x1, 0x2 and
        /// 0x4), saves them to the data file and releases the mappings. These steps act on the
        /// static fileSysInstance rather than on this object, and the Get and save steps return
        /// early when that static is null. Exceptions are caught and logged, because an exception
        /// escaping a finalizer would end the process.
        /// </summary>
        ~ESM_FileSystemCommon()
        {
            try
            {
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                //Get(ConfigData)
                ESMFileSysSharedMemoryGet(7);

                //Create fsDatfile
                ESMFileSysDatFileCreate(false);

                //free SharedMemory
                ESMFileSysSharedMemoryDestroy();

                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->>" });
            }
            catch (Exception ex)
            {
                string[] msgArray = { ex.GetType().FullName + ":" + ex.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
            }
            finally
            {
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(new string[] { "FSProvider End" });
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysInitProvider                                    */
        /*  Detail : Establishment of independence                           */
        /*           and shared data                                         */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMFileSysInitProvider()
        {
            // Builds the singleton on the first call; later calls only log. On any failure the
            // static is cleared so the next call starts from scratch, and callers see a generic
            // "Failure [ESMFileSysInitProvider()]" exception with the cause only in the error log.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                // In service mode ESMFileSysCreateThread builds the instance before starting the
                // thread. A null thread here therefore means service startup never completed, and
                // that is reported as an error instead of building the instance in this path.
                if (fileSysInstance == null)
                {
                    //serviceMode
                    serviceMode = ESMStrgFsCommon.StrgFsCommon.ESMStrgFsGetServiceMode();

                    if (serviceMode == true)
                    {
                        if (fileSysThread == null)
                        {
                            throw new Exception("MonitorThread is not running");
                        }
                    }
                    else
                    {
                        // Non-service callers start trace logging here; in service mode
                        // ESMFileSysCreateThread does it.
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_FS);
                    }
                    
                    //Create ESMStorage Object
                    ESMFileSysCreateInstance();
                }
                
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->>" });
            }
            catch (Exception e)
            {
                fileSysInstance = null;

                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysInitProvider()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSystemCreateInstance                               */
        /*  Detail : Initialize instance for external function(API) call     */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysCreateInstance()
        {
            FileStream fileStream = null;
            BinaryFormatter binaryFormatter = null;
            // Set only when the data file was fully deserialized; while it stays false, the
            // fresh-scan path below runs. Every restore step that fails only logs warnings, so a
            // missing, locked or unreadable file falls back to a new disk scan rather than failing
            // creation.
            bool restore = false;

            // A second call does nothing, so a restore or scan runs at most once per instance.
            if (fileSysInstance != null)
            {
                return;
            }

            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                //ESMStorage
                try
                {
                    // The static is assigned before any restore or scan runs. If a later step
                    // throws, the partly built object stays in fileSysInstance until the callers'
                    // catch blocks (InitProvider, CreateThread) clear it.
                    fileSysInstance = new ESM_FileSystemCommon();

                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new ESM_FileSystemCommon()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    // Rethrows the innermost exception, which the outer catch logs and wraps; the
                    // same pattern is used by every allocation guard in this class.
                    throw e.GetBaseException();
                }

                // Path of the data file that ESMFileSysDatFileCreate writes and this method reads
                // back.
                if (File.Exists(ESMStrgFsCommon.StrgFsConstant.ESM_FS_DATFILENAME) == true)
                {
                    // Get FileStream
                    try
                    {
                        fileStream = new FileStream(ESMStrgFsCommon.StrgFsConstant.ESM_FS_DATFILENAME, FileMode.Open,
                                        FileAccess.Read);
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray = { "[new FileStream()] " + e.GetType().FullName + ":" + e.Message };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray);

                        string[] msgArray2 = { "Data file is invalid. Initialize" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);
                    }

                    // Get BinaryFormatter
                    if (fileStream != null)
                    {
                        try
                        {
                            binaryFormatter = new BinaryFormatter();
                            // The binder limits which types the stream may name; any other type
                            // stops Deserialize with SerializationException and leads to the
                            // fresh-scan path.
                            binaryFormatter.Binder = new DatFileBinder();
                        }
                        catch (Exception e)
                        {
                            binaryFormatter = null;

                            // log output
                            string[] msgArray = { "[new BinaryFormatter()] " + e.GetType().FullName + ":" + e.Message };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray);

                            string[] msgArray2 = { "Data file is invalid. Initialize" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);
                        }
                    }

                    if (binaryFormatter != null)
                    {
                        try
                        {
                            fsDatfile fsDatFile;

                            // The file's three parts replace the instance fields as they were
                            // saved, including each disk's stored status and thresholds. They are
                            // not checked against the current disks here; the first
                            // ESMFileSysInfoJudge pass reconciles them.
                            fsDatFile = (fsDatfile)binaryFormatter.Deserialize(fileStream);
                            fileSysInstance.fileSystemInstanceList = fsDatFile.fsList;
                            fileSysInstance.fileSystemConfig = fsDatFile.fsConfig;
                            fileSysInstance.fileSystemTotalNumber = fsDatFile.fsTotNum;

                            // log output
                            string[] msgArray2 = { "FSDatFile_loaded" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArray2);

                            restore = true;
                        }
                        catch(Exception e)
                        {
                            // log output
                            string[] msgArray = { "[binaryFormatter.Deserialize()] " + e.GetType().FullName + ":" + e.Message };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray);

                            string[] msgArray2 = { "Data file is invalid. Initialize" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);
                        }
                    }
                }

                // Fresh start: scan the disks, then apply the default config, then count the list.
                // The count must come after the scan because it is taken from the list length.
                if (restore == false)
                {
                    //List
                    try
                    {
                        fileSysInstance.fileSystemInstanceList = new List<ESM_FileSystem>();
                    }
                    catch (Exception e)
                    {
                        //log output
                        string[] msgArray = { "Failure [new List<ESMFileSystem>()]" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        throw e.GetBaseException();
                    }

                    // The list from ESMFileSysGetInfo replaces the one allocated just above, with
                    // Index values 1, 2, 3 and so on in WMI order.
                    fileSysInstance.fileSystemInstanceList = ESMFileSysGetInfo();

                    // Set Default FreeSpaceStatus
                    foreach (ESM_FileSystem fsObj in fileSysInstance.fileSystemInstanceList)
                    {
                        // Every freshly scanned disk starts at status 1, whatever GetInfo
                        // computed, so the first judge pass compares against 1. For example, a
                        // disk already under its 10% warning level is judged 2, and in service
                        // mode raises a warning report on that first pass.
                        fsObj.FreeSpaceStatus = 1;
                    }

                    //Default Config
                    ESMFileSysSetDefConfig();

                    //TotalNumber
                    ESMFileSysSetTotalNumber();
                    // log output
                    string[] msgArray2 = { "FSDatFile_Not_loaded" };
                    // Whichever path ran, list, config and count are now set. Mapping creation
                    // next rejects a zero count, so a machine where WMI lists no logical disks
                    // fails creation at that step.
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArray2);
                }

                //Shared memory init
                ESMFileSysSharedMemoryInit();

                //set SharedMemory(ConfigData)
                ESMFileSysSharedMemorySet(7);

                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->>" });
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                // Callers receive only this generic message; the real exception type and text are
                // in the error log just written.
                throw new Exception("Failure [ESMFileSysCreateInstance()]");
            }
            finally
            {
                if (fileStream != null)
                {
                    // Closes the read stream on success and on every failure path, including a
                    // failed deserialization.
                    fileStream.Close();
                }
            }
        }

        /*********************************************************************/
        /*  Name : DatFileBinder                                             */
        /*  Detail : Restricts the types read from the DAT file              */
        /*********************************************************************/
        private sealed class DatFileBinder : SerializationBinder
        {
            /// <summary>
            /// Called by BinaryFormatter for each type named in the stream. It resolves the
            /// assembly-qualified name without throwing, then rejects a name that does not resolve
            /// or a type that IsAllowedType refuses by throwing SerializationException, which
            /// aborts the whole Deserialize call.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);

                if (type == null || IsAllowedType(type) == false)
                {
                    throw new SerializationException("Type not allowed in data file [" + typeName + "]");
                }

                return type;
            }

            /// <summary>
            /// Walks a type recursively. Arrays are judged by their element type; generic types are
            /// accepted only as List&lt;T&gt; with accepted arguments; primitives, enums and string
            /// pass; anything else must have a namespace beginning with "ESM.AS.Provider" (ordinal,
            /// so case-sensitive). For example, List&lt;ESM_FileSystem&gt; passes while
            /// Dictionary&lt;,&gt;, Nullable&lt;int&gt;, decimal and DateTime are refused, the last
            /// two because IsPrimitive is false for them.
            /// </summary>
            private static bool IsAllowedType(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowedType(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    if (type.GetGenericTypeDefinition() != typeof(List<>))
                    {
                        return false;
                    }

                    foreach (Type argType in type.GetGenericArguments())
                    {
                        if (IsAllowedType(argType) == false)
                        {
                            return false;
                        }
                    }

                    return true;
                }

                if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                {
                    return true;
                }

                // A type in the global namespace has a null Namespace and is refused.
                return type.Namespace != null && type.Namespace.StartsWith("ESM.AS.Provider", StringComparison.Ordinal);
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysGetInstance                                     */
        /*  Detail : Common acquisition processing                           */
        /*           for inquiring shared data                               */
        /*  Arg  :                                                           */
        /*  Ret  : ESM_FileSystemCommon                                      */
        /*********************************************************************/
        public static ESM_FileSystemCommon ESMFileSysGetInstance()
        {
            // Returns the static as it stands, with no lock and no refresh; it is null before
            // creation or after a failure cleared it.
            return fileSysInstance;
        }
        
        /// <summary>
        /// Returns the instance after a refresh made under instLockObj. In service mode the invoker
        /// bits choose which blocks are copied from shared memory (0x1 config, 0x2 count, 0x4 disk
        /// list); otherwise the disks are rescanned through ESMFileSysInfoJudge unless invoker is
        /// 1. The invoker value is also recorded for lock-timeout messages.
        /// </summary>
        public static ESM_FileSystemCommon ESMFileSysGetInstance(UInt16 invoker)
        {
            bool lockFlg = false;

            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                lockFlg = false;

                try
                {
                    // Waits up to 3000 ms; on timeout lockFlg stays false and the call fails
                    // without touching the instance.
                    Monitor.TryEnter(ESM_FileSystemCommon.instLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        throw new SynchronizationLockException("ESMFileSysGetInstance_Call_[" + invoker.ToString("X") + "]_Lock_[" + instLockInvoker.ToString("X") + "]");
                    }

                    instLockInvoker = invoker;

                    if (serviceMode == true)
                    {
                        if (fileSysThread == null)
                        {
                            throw new Exception("MonitorThread is not running");
                        }

                        //Get shared memory
                        ESMFileSysSharedMemoryGet(invoker);

                        return fileSysInstance;
                    }
                    else
                    {
                        // Invoker 1 returns the stored data without rescanning; any other value
                        // triggers a full rescan and reconcile.
                        if (invoker != 1)
                        {
                            ESMFileSysInfoJudge();
                        }

                        return fileSysInstance;
                    }
                }
                finally
                {
                    // The returns inside the try still pass through here, so the lock is released
                    // on every path where it was taken.
                    if (lockFlg)
                        Monitor.Exit(instLockObj);
                    // log output
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->>" });
                }
            }
            catch (SynchronizationLockException se)
            {
                // log output
                string[] msgArray = { se.GetType().FullName + ":" + se.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                // A lock timeout leaves fileSysInstance intact, unlike the general failure below.
                throw new Exception("Failure [ESMFileSysGetInstance()]");
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                // Any other failure, including a missing monitor thread in service mode, clears
                // the instance so a later InitProvider rebuilds it.
                fileSysInstance = null;

                throw new Exception("Failure [ESMFileSysGetInstance()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysGetInfo                                         */
        /*  Detail : The file system information is acquired                 */
        /*  Arg  :                                                           */
        /*  Ret  : List<ESM_FileSystem>                                      */
        /*********************************************************************/
        public static List<ESM_FileSystem> ESMFileSysGetInfo()
        {
            // Builds a new list from WMI Win32_LogicalDisk with one entry per logical disk. Only
            // fixed drives get sizes, thresholds and a computed status; other drive types are kept
            // with capacity 0, monitoring off and status 0. A failure reading DeviceID, creating
            // DriveInfo or building an entry aborts the whole scan with a wrapped exception.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                //local variable
                UInt16 index = 1;
                List<ESM_FileSystem> fsInfos = null;

                try
                {
                    fsInfos = new List<ESM_FileSystem>();
                }
                catch (Exception e)
                {
                    //log output
                    string[] msgArray = { "Failure [new List<ESMFileSystem>()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }

                ManagementClass mc = null;

                try
                {
                    mc = new ManagementClass("Win32_LogicalDisk");
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new ManagementClass()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }

                //Get each drive information
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    //local variable
                    UInt64 size = 0;                  //unit:Byte
                    UInt64 freeSpace = 0;             //unit:Byte
                    UInt32 capacityMB = 0;
                    UInt32 freeSpaceMB = 0;
                    UInt16 monitor = 0;
                    UInt32 warningThreshold = 0;
                    UInt32 fatalThreshold = 0;
                    short curFreeSpaceStatus = 0;
                    string deviceId = null;
                    DriveInfo drive = null;
                    
                    //Get Drive name
                    try
                    {
                        // DeviceID is the drive name, for example "C:"; it is the key
                        // ESMFileSysInfoJudge uses to match old and new entries.
                        deviceId = (string)mo.GetPropertyValue("DeviceID");
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray = { "Failure [mo.GetPropertyValue()]" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        throw e.GetBaseException();
                    }

                    try
                    {
                        drive = new DriveInfo(deviceId);
                    }
                    catch (Exception e)
                    {
                        //log output
                        string[] msgArray = { "Failure [new DriveInfo()]"};
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        throw e.GetBaseException();
                    }

                    //log output
                    string[] msgArray2 = new string[] {"-deviceId[" + deviceId + "] drive.DriveType[" + drive.DriveType + "]"};
                    // Non-fixed drives skip the size block, so their size, thresholds and status
                    // keep the zero values set above.
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    //SetBasicInfo
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        try
                        {
                            // Both properties are unboxed as UInt64 bytes. If either is null or of
                            // another type, the cast throws and the bare catch below marks the
                            // drive with status -1 and capacity 0.
                            size = (UInt64)mo.GetPropertyValue("Size");
                            freeSpace = (UInt64)mo.GetPropertyValue("FreeSpace");
                            
                            // Shifting by 20 divides by 1,048,576, giving whole MB rounded down;
                            // for example, 500,107,862,016 bytes becomes 476,940 MB.
                            capacityMB = (UInt32)(size >> 20);
                            freeSpaceMB = (UInt32)(freeSpace >> 20);

                            string[] msgArray3 = new string[] {" capacityMB[" + capacityMB.ToString() + "] freeSpaceMB[" + freeSpaceMB.ToString() + "]"};
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray3);

                            // Drives of at least 100 MB are monitored, with warning at 10% and
                            // fatal at 1% of capacity, truncated. For example, 476,940 MB gives
                            // 47,694 and 4,769, and 150 MB gives 15 and 1. Smaller drives are left
                            // unmonitored with zero thresholds.
                            if (capacityMB >= 100)
                            {
                                monitor = 1;
                                warningThreshold = (UInt32)(capacityMB * 0.1);  //get 10%
                                fatalThreshold = (UInt32)(capacityMB * 0.01);   //get 1%
                            }
                            else
                            {
                                monitor = 0;
                                warningThreshold = 0;
                                fatalThreshold = 0;
                            }

                            curFreeSpaceStatus = ESMFileSysGetFreeSpaceStatus(monitor, warningThreshold, fatalThreshold, capacityMB, freeSpaceMB);
                        }
                        catch
                        {
                            // Reached only when reading or converting the size values fails; -1 is
                            // the status ESMFileSysInfoJudge also uses for a drive whose capacity
                            // could not be read.
                            monitor = 0;
                            warningThreshold = 0;
                            fatalThreshold = 0;
                            curFreeSpaceStatus = -1;
                        }
                    }

                    try
                    {
                        //add list
                        ESM_FileSystem fsInfo = new ESM_FileSystem();

                        // Property setters are bracketed by commonSetFlg true and false, the same
                        // way at every place this class fills an ESM_FileSystem.
                        fsInfo.commonSetFlg = true;
                        fsInfo.Index = index;
                        fsInfo.DeviceID = deviceId;
                        fsInfo.MonitorThreshold = monitor;
                        fsInfo.WarningThreshold = warningThreshold;
                        // The computed thresholds are also stored as defaults; later setting
                        // changes alter only WarningThreshold and FatalThreshold, leaving these
                        // defaults unchanged.
                        fsInfo.WarningThresholdDefault = warningThreshold;
                        fsInfo.FatalThreshold = fatalThreshold;
                        fsInfo.FatalThresholdDefault = fatalThreshold;
                        fsInfo.FreeSpaceStatus = curFreeSpaceStatus;
                        fsInfo.Capacity = capacityMB;
                        fsInfo.FreeSparce = freeSpaceMB;
                        fsInfo.commonSetFlg = false;

                        fsInfos.Add(fsInfo);
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray = { "Failure [new ESMFileSystem()]" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        throw e.GetBaseException();
                    }

                    // Index follows WMI enumeration order, so it is a position rather than a fixed
                    // drive identity; adding or removing a disk shifts the indexes after it.
                    index++;
                }
                
                // log output
                string[] msgArray4 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray4);

                return fsInfos;
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysGetInfo()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSystemGetServiceModeThreadStatus                   */
        /*  Detail : Gets the status of service mode and the monitor thread  */
        /*  Arg  :                                                           */
        /*  Ret  : bool                                                      */
        /*********************************************************************/
        public static bool ESMFileSysGetServiceModeThreadStatus()
        {
            // Returns true in service mode when the monitor thread exists and false outside
            // service mode. Service mode without a thread throws and also clears the instance.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                if (serviceMode == true)
                {
                    if (fileSysThread == null)
                    {
                        throw new Exception("MonitorThread is not running");
                    }

                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->> true" });
                    return true;
                }
                else
                {
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "<<---out--->> false" });
                    return false;
                }
            }
            catch (Exception e)
            {
                fileSysInstance = null;

                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysGetServiceModeThreadStatus]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysSetDefConfig                                     */
        /*  Detail : Set the default value of the Configuration               */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSetDefConfig()
        {
            // Replaces the config with a new object holding the defaults: a 60-second cycle,
            // bounds of 10 to 3600 seconds, and 60 as the recorded default. It assumes
            // fileSysInstance already exists, which holds because ESMFileSysCreateInstance calls
            // it only after construction.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                try
                {
                    fileSysInstance.fileSystemConfig = new ESM_FileSystemConfig();
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new ESMFileSystemConfig()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                    
                    throw e.GetBaseException();
                }

                fileSysInstance.fileSystemConfig.MonitorCycle        = FS_DEF_MONITOR_CYCLE;
                fileSysInstance.fileSystemConfig.MonitorCycleDefault = FS_DEF_MONITOR_CYCLE;
                fileSysInstance.fileSystemConfig.MonitorCycleMax     = FS_DEF_MAX_MONITOR_CYCLE;
                fileSysInstance.fileSystemConfig.MonitorCycleMin     = FS_DEF_MIN_MONITOR_CYCLE;
                
                // log output
                string[] msgArray2 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysDefConfig]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysSetTotalNumber                                  */
        /*  Detail : Set FileSystemTotalNumber                               */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSetTotalNumber()
        {
            // Replaces the count object with a new one holding the current list length, so it must
            // run after every change to the list length. For example, a list of 3 entries gives 3,
            // while an empty list gives 0, which ESMFileSysSharedMemoryInit rejects.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                try
                {
                    fileSysInstance.fileSystemTotalNumber = new ESM_FileSystemTotalNumber();
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new ESMFileSystemTotalNumber()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                    
                    throw e.GetBaseException();
                }

                fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber = (UInt16)fileSysInstance.fileSystemInstanceList.Count;
                
                // log output
                string[] msgArray2 = { "<<---out--->> FileSystemTotalNumber=" + fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber.ToString() + "]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysSetTotalNumber()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysInfoJudge                                       */
        /*  Detail : The intensity for the system information is determined  */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysInfoJudge()
        {
            //local variable
            List<ESM_FileSystem> tmpFileSysInstList = null;   //temporary File system class
            ESM_FileSystem saveFileSysInst = null;            //temporary for save
            List<ESM_FileSystem> newFileSysInfoList = null;   //ESM_FileSystem list
            // Set only when the count differs. When the change comes from a new DeviceID at the
            // same count, both stay 0 and the log shows "0->0".
            int preFsTotNum = 0;
            int newFsTotNum = 0;
            DriveInfo drive = null;
            Boolean capacityUnread;
            Boolean changeFlg = false;
            Boolean searchFlg = false;
            short curFreeSpaceStatus;

            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                tmpFileSysInstList = null;
                saveFileSysInst = null;
                newFileSysInfoList = null;
                preFsTotNum = 0;
                newFsTotNum = 0;
                drive = null;
                capacityUnread = false;

                try
                {
                    tmpFileSysInstList = new List<ESM_FileSystem>();
                    newFileSysInfoList = new List<ESM_FileSystem>();
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new List<ESMFileSystem>()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }
                
                changeFlg = false;
                searchFlg = false;

                //Get Now FileSystemInformation
                newFileSysInfoList = ESMFileSysGetInfo();

                //Number of files system check
                if (fileSysInstance.fileSystemInstanceList.Count != newFileSysInfoList.Count)
                {
                    // A different count makes the disk block the wrong size, so all three mappings
                    // are released now and rebuilt at the new size after the loop.
                    changeFlg = true;
                    preFsTotNum = fileSysInstance.fileSystemInstanceList.Count;
                    newFsTotNum = newFileSysInfoList.Count;

                    //FileSystemTotalNumber change
                    ESMFileSysSharedMemoryDestroy();
                }

                //List loop
                foreach (ESM_FileSystem item in newFileSysInfoList)
                {
                    // log output
                    string[] msgArray = { "/ESM_FileSystem_CurrentInfoList---" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                    string[] msgArray2 = { "  Index[" + item.Index + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    string[] msgArray3 = { "  DeviceID[" + item.DeviceID + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray3);

                    string[] msgArray4 = { "  MonitorThreshold[" + item.MonitorThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray4);

                    string[] msgArray5 = { "  WarningThreshold[" + item.WarningThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray5);

                    string[] msgArray6 = { "  WarningThresholdDefault[" + item.WarningThresholdDefault + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray6);

                    string[] msgArray7 = { "  FatalThreshold[" + item.FatalThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray7);

                    string[] msgArray8 = { "  FatalThresholdDefault[" + item.FatalThresholdDefault + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray8);

                    string[] msgArray9 = { "  FreeSparceStatus[" + item.FreeSpaceStatus.ToString() + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray9);

                    // Reset for each new entry; it stays false when no stored entry has the same
                    // DeviceID.
                    searchFlg = false;
                    
                    try
                    {
                        // A new object for every scanned entry; it is what goes into the new list,
                        // so stored entries are never reused.
                        saveFileSysInst = new ESM_FileSystem();
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray10 = { "Failure [new ESMFileSystem()]" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray10);

                        throw e.GetBaseException();
                    }

                    //Old list loop
                    foreach (ESM_FileSystem fileSysInstItem in fileSysInstance.fileSystemInstanceList)
                    {
                        // The DeviceID match carries the stored settings over even when the
                        // drive's position, and hence its Index, has changed.
                        if (item.DeviceID == fileSysInstItem.DeviceID)
                        {
                            // log output
                            string[] msgArray10 = { "/ESM_FileSystem_BackInfo---" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray10);

                            string[] msgArray11 = { "  Index[" + fileSysInstItem.Index + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray11);

                            string[] msgArray12 = { "  DeviceID[" + fileSysInstItem.DeviceID + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray12);

                            string[] msgArray13 = { "  MonitorThreshold[" + fileSysInstItem.MonitorThreshold + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray13);

                            string[] msgArray14 = { "  WarningThreshold[" + fileSysInstItem.WarningThreshold + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray14);

                            string[] msgArray15 = { "  WarningThresholdDefault[" + fileSysInstItem.WarningThresholdDefault + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray15);

                            string[] msgArray16 = { "  FatalThreshold[" + fileSysInstItem.FatalThreshold + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray16);

                            string[] msgArray17 = { "  FatalThresholdDefault[" + fileSysInstItem.FatalThresholdDefault + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray17);

                            string[] msgArray18 = { "  FreeSparceStatus[" + fileSysInstItem.FreeSpaceStatus + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray18);

                            searchFlg = true;
                            capacityUnread = false;

                            saveFileSysInst.commonSetFlg = true;
                            // Index comes from the new scan, so the stored entries are renumbered
                            // by current enumeration order.
                            saveFileSysInst.Index = item.Index;
                            saveFileSysInst.DeviceID = item.DeviceID;

                            // A MonitorThreshold set through ESMFileSysCommonSetting survives
                            // every rescan, including one where capacity changed.
                            saveFileSysInst.MonitorThreshold = fileSysInstItem.MonitorThreshold;

                            try
                            {
                                drive = new DriveInfo(item.DeviceID);
                            }
                            catch (Exception e)
                            {
                                throw e.GetBaseException();
                            }

                            //log output
                            string[] msgArray19 = new string[] { " drive.DriveType[" + drive.DriveType + "] currentInfo.Capacity[" + item.Capacity + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray19);

                            // A fixed drive whose scanned capacity is 0 either failed the size
                            // read or is under 1 MB. In that case the stored thresholds and
                            // capacity are kept, and the status is set to -1 below.
                            if (drive.DriveType == DriveType.Fixed && item.Capacity == 0)
                            {
                                capacityUnread = true;
                            }
                            
                            // Stored thresholds and capacity survive only an unchanged or
                            // unreadable capacity. For example, stored 476,940 MB with a warning
                            // of 40,000 set by hand keeps 40,000 if the rescan also reads 476,940.
                            // If the capacity grows to 953,868, the thresholds become 95,386 and
                            // 9,538 and the manual value is dropped.
                            if (item.Capacity == fileSysInstItem.Capacity || capacityUnread == true)
                            {
                                saveFileSysInst.WarningThreshold = fileSysInstItem.WarningThreshold;
                                saveFileSysInst.WarningThresholdDefault = fileSysInstItem.WarningThresholdDefault;
                                saveFileSysInst.FatalThreshold = fileSysInstItem.FatalThreshold;
                                saveFileSysInst.FatalThresholdDefault = fileSysInstItem.FatalThresholdDefault;
                                saveFileSysInst.Capacity = fileSysInstItem.Capacity;
                            }
                            else
                            {
                                saveFileSysInst.WarningThreshold = item.WarningThreshold;
                                saveFileSysInst.WarningThresholdDefault = item.WarningThresholdDefault;
                                saveFileSysInst.FatalThreshold = item.FatalThreshold;
                                saveFileSysInst.FatalThresholdDefault = item.FatalThresholdDefault;
                                saveFileSysInst.Capacity = item.Capacity;
                            }
                            
                            // Free space always comes from the new scan; for an unreadable drive
                            // it is 0.
                            saveFileSysInst.FreeSparce = item.FreeSparce;

                            // Unmonitored entries, including a MonitorThreshold other than 1, get
                            // status 0 and never raise a report.
                            curFreeSpaceStatus = 0;
                            if (saveFileSysInst.MonitorThreshold == 1)
                            {
                                //Judge
                                if (capacityUnread == true)
                                {
                                    // An unreadable capacity gives -1, which the report check
                                    // below skips; the -1 is still stored, so the next readable
                                    // status counts as a change.
                                    curFreeSpaceStatus = -1;
                                }
                                else
                                {
                                    curFreeSpaceStatus = ESMFileSysGetFreeSpaceStatus(saveFileSysInst.MonitorThreshold, saveFileSysInst.WarningThreshold,
                                        saveFileSysInst.FatalThreshold, saveFileSysInst.Capacity, saveFileSysInst.FreeSparce);
                                }

                                //log output
                                string[] msgArray20 = { " status[" + curFreeSpaceStatus + "]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray20);

                                //status change
                                if (serviceMode == true && (curFreeSpaceStatus != -1 && curFreeSpaceStatus != fileSysInstItem.FreeSpaceStatus))
                                {
                                    //alert
                                    if (fileSysInstItem.FreeSpaceStatus == 0)
                                    {
                                        // Reports are raised only in service mode, when the status
                                        // is not -1 and differs from the stored one. From a stored
                                        // 0, a move to 1 is silent while 2 or 3 is reported. From
                                        // any other stored value, including -1, 1 is reported as
                                        // normal too. For example, stored 3 and now 2 reports a
                                        // warning; stored 2 and now 1 reports normal.
                                        if (curFreeSpaceStatus == 3)
                                        {
                                            ESMFileSysAlert(EVENTID_FREEBLK_FATAL, saveFileSysInst);
                                        }
                                        else if (curFreeSpaceStatus == 2)
                                        {
                                            ESMFileSysAlert(EVENTID_FREEBLK_WARNING, saveFileSysInst);
                                        }
                                    }
                                    else
                                    {
                                        if (curFreeSpaceStatus == 3)
                                        {
                                            ESMFileSysAlert(EVENTID_FREEBLK_FATAL, saveFileSysInst);
                                        }
                                        else if (curFreeSpaceStatus == 2)
                                        {
                                            ESMFileSysAlert(EVENTID_FREEBLK_WARNING, saveFileSysInst);
                                        }
                                        else if (curFreeSpaceStatus == 1)
                                        {
                                            ESMFileSysAlert(EVENTID_FREEBLK_NORMAL, saveFileSysInst);
                                        }
                                    }
                                }
                            }

                            // Stored for the next pass's comparison, so each change is reported
                            // once and not on every cycle.
                            saveFileSysInst.FreeSpaceStatus = curFreeSpaceStatus;
                            saveFileSysInst.commonSetFlg = false;
                            tmpFileSysInstList.Add(saveFileSysInst);

                            // Stops at the first stored entry with this DeviceID, so later
                            // duplicates are not consulted.
                            break;
                        }
                        
                    }
                    // A disk with no stored match keeps the status GetInfo computed, which is not
                    // reset to 1 here. In service mode it is reported at once if it is already at
                    // warning or fatal, but never as normal.
                    if (searchFlg == false)
                    {
                        changeFlg = true;

                        saveFileSysInst.commonSetFlg = true;
                        saveFileSysInst.Index = item.Index;
                        saveFileSysInst.DeviceID = item.DeviceID;
                        saveFileSysInst.MonitorThreshold = item.MonitorThreshold;
                        saveFileSysInst.WarningThreshold = item.WarningThreshold;
                        saveFileSysInst.WarningThresholdDefault = item.WarningThresholdDefault;
                        saveFileSysInst.FatalThreshold = item.FatalThreshold;
                        saveFileSysInst.FatalThresholdDefault = item.FatalThresholdDefault;
                        saveFileSysInst.FreeSpaceStatus = item.FreeSpaceStatus;
                        saveFileSysInst.Capacity = item.Capacity;
                        saveFileSysInst.FreeSparce = item.FreeSparce;
                        saveFileSysInst.commonSetFlg = false;
                        tmpFileSysInstList.Add(saveFileSysInst);

                        if (serviceMode == true)
                        {
                            //status Alert
                            if (saveFileSysInst.FreeSpaceStatus == 3)
                            {
                                ESMFileSysAlert(EVENTID_FREEBLK_FATAL, saveFileSysInst);
                            }
                            else if (saveFileSysInst.FreeSpaceStatus == 2)
                            {
                                ESMFileSysAlert(EVENTID_FREEBLK_WARNING, saveFileSysInst);
                            }
                        }
                    }
                }

                // The stored list is replaced as a whole, which drops entries for disks that are
                // gone.
                fileSysInstance.fileSystemInstanceList = tmpFileSysInstList;

                //log output
                foreach (ESM_FileSystem item in fileSysInstance.fileSystemInstanceList)
                {
                    // log output
                    string[] msgArray = { "/ESM_FileSystem_changeData---" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                    string[] msgArray2 = { "  Index[" + item.Index + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  DeviceID[" + item.DeviceID + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  MonitorThreshold[" + item.MonitorThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  WarningThreshold[" + item.WarningThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  WarningThresholdDefault[" + item.WarningThresholdDefault + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  FatalThreshold[" + item.FatalThreshold + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  FatalThresholdDefault[" + item.FatalThresholdDefault + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                    msgArray2 = new string[] { "  FreeSparceStatus[" + item.FreeSpaceStatus.ToString() + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
                }
                
                // The count is recomputed and the mappings are created again. Only blocks whose
                // handle is zero are created, so after a count change all three are rebuilt at the
                // new size, while after a same-count DeviceID change the existing blocks are kept.
                if (changeFlg == true)
                {
                    string[] msgArray = new string[] {"[FileSystemTotalNumber_Change] Value:" + preFsTotNum.ToString() + "->" + newFsTotNum.ToString()};
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArray);

                    ESMFileSysSetTotalNumber();
                    ESMFileSysSharedMemoryInit();
                }
                
                // All three blocks are republished on every pass, whether or not anything changed.
                ESMFileSysSharedMemorySet(7);

                if (serviceMode == true)
                {
                    if (changeFlg == true)
                    {
                        // The entry passed is the last one processed; for this event it feeds only
                        // the debug log, and the report itself carries no parameters.
                        ESMFileSysAlert(EVENTID_CONFIGURATION_CHANGE, saveFileSysInst);
                    }
                }
            }
            catch (Exception e)
            {
                string[] msgArray = new string[] { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysInfoJudge()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysGetFreeSpaceStatus                              */
        /*  Detail : Get FreeSpaceStatus value                               */
        /*  Arg  : monitor, thresholds, capacity, free space                 */
        /*  Ret  : short                                                     */
        /*********************************************************************/
        static short ESMFileSysGetFreeSpaceStatus(UInt16 monitor, UInt32 warningThr, UInt32 fatalThr, UInt64 capacity, UInt64 freeSpace)
        {
            // Maps values to a status in this order: -1 for zero capacity or a monitor value other
            // than 0 or 1, 0 for monitoring off, 3 for free space at or below fatal, 2 at or below
            // warning, and 1 otherwise. Both comparisons include the limit and fatal is checked
            // first. For example, with capacity 476,940, warning 47,694 and fatal 4,769: free
            // 4,769 gives 3, 10,000 gives 2, and 47,695 gives 1.
            short ret = 1;

            // log output
            string[] msgArray = { "--->>in <<--- Monitor[" + monitor +  "] Warning[" + warningThr +  "] Fatal[" + fatalThr +  "] Capacity[" + capacity +  "] FreeSpace[" + freeSpace + "]" };
            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

            try
            {
                //judge
                ret = 1;
                // Zero capacity gives -1 before the monitor flag is looked at, even when
                // monitoring is off.
                if (capacity == 0 || (monitor != 0 && monitor != 1))
                {
                    ret = -1;
                }
                else if (monitor == 0)
                {
                    ret = 0;
                }
                else if (freeSpace <= fatalThr)
                {
                    ret = 3;
                }
                else if (freeSpace <= warningThr)
                {
                    ret = 2;
                }

                // log output
                string[] msgArray2 = { "<<---out--->> ret[" + ret + "]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                return ret;
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray3 = new string[] { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray3);

                throw new Exception("Failure [ESMFileSysGetFreeSpaceStatus()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysAlert                                           */
        /*  Detail : issued a trap corresponding event ID                    */
        /*  Arg  : eventID:event ID,  data:target data                       */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysAlert(uint eventId, ESM_FileSystem data)
        {
            // Sends one report through ESMStrgFsReporting, choosing the trap name, message and
            // handling text resource keys and a parameter array by event ID. An event ID other
            // than the four constants only writes the entry and exit debug logs.
            try
            {
                object[] fatalParams;
                object[] warningParams;
                object[] normalParams;
                object[] configChangeParams;

                string[] msgArray = new string[]{"--->>in <<--- eventId[" + eventId.ToString("X") + "] Index[" + data.Index +"] Warning[" + data.WarningThreshold +"] Fatal[" + data.FatalThreshold +"] Capacity[" + data.Capacity +"] FreeSpace[" + data.FreeSparce +"]"};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                if (eventId == EVENTID_FREEBLK_FATAL)
                {
                    // Parameter order for both threshold reports: DeviceID, Index, free MB,
                    // capacity MB, then the threshold that was crossed.
                    fatalParams = new object[5];
                    fatalParams[0] = data.DeviceID;
                    fatalParams[1] = data.Index;
                    fatalParams[2] = data.FreeSparce;
                    fatalParams[3] = data.Capacity;
                    fatalParams[4] = data.FatalThreshold;

                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsReporting(rm.GetString("FS_TRAPNAME_FREEBLK_FATAL"),
                        EVENTID_FREEBLK_FATAL,
                        FS_EVENT_SOURCE,
                        FILE_SYS_CATEGORY,
                        rm.GetString("FS_EVENTMESS_FREEBLK_FATAL"),
                        rm.GetString("FS_DEALMETHOD_FREEBLK_FATAL"),
                        fatalParams, true);
                }
                else if (eventId == EVENTID_FREEBLK_WARNING)
                {
                    warningParams = new object[5];
                    warningParams[0] = data.DeviceID;
                    warningParams[1] = data.Index;
                    warningParams[2] = data.FreeSparce;
                    warningParams[3] = data.Capacity;
                    warningParams[4] = data.WarningThreshold;

                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsReporting(rm.GetString("FS_TRAPNAME_FREEBLK_WARNING"),
                       EVENTID_FREEBLK_WARNING,
                       FS_EVENT_SOURCE,
                       FILE_SYS_CATEGORY,
                       rm.GetString("FS_EVENTMESS_FREEBLK_WARNING"),
                       rm.GetString("FS_DEALMETHOD_FREEBLK_WARNING"),
                       warningParams, true);
                }
                else if (eventId == EVENTID_FREEBLK_NORMAL)
                {
                    // The normal report has no threshold, so its array has four items.
                    normalParams = new object[4];
                    normalParams[0] = data.DeviceID;
                    normalParams[1] = data.Index;
                    normalParams[2] = data.FreeSparce;
                    normalParams[3] = data.Capacity;

                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsReporting(rm.GetString("FS_TRAPNAME_FREEBLK_NORMAL"),
                    EVENTID_FREEBLK_NORMAL,
                    FS_EVENT_SOURCE,
                    FILE_SYS_CATEGORY,
                    rm.GetString("FS_EVENTMESS_FREEBLK_NORMAL"),
                    rm.GetString("FS_DEALMETHOD_FREEBLK_NORMAL"),
                    normalParams, true);
                }
                else if (eventId == EVENTID_CONFIGURATION_CHANGE)
                {
                    // The configuration-change report carries no disk data.
                    configChangeParams = new object[0];

                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsReporting(rm.GetString("FS_TRAPNAME_CONFIGURATION_CHANGE"),
                    EVENTID_CONFIGURATION_CHANGE,
                    FS_EVENT_SOURCE,
                    FILE_SYS_CATEGORY,
                    rm.GetString("FS_EVENTMESS_CONFIGURATION_CHANGE"),
                    rm.GetString("FS_DEALMETHOD_CONFIGURATION_CHANGE"),
                    configChangeParams, true);
                }

                // log output
                string[] msgArray2 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray3 = new string[] { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray3);

                throw new Exception("Failure [ESMFileSysAlert()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysDatFileCreate                                   */
        /*  Detail : The volume of free space Create DAT file                */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMFileSysDatFileCreate(bool setActionFlg)
        {
            // Saves config, count and list together as one fsDatfile to the data file, replacing
            // any existing content. With setActionFlg true it first publishes all three blocks to
            // shared memory. A null instance writes nothing and logs a warning. If Serialize
            // fails, the file is left partly written, and the next ESMFileSysCreateInstance
            // restores from it only if it still deserializes; otherwise it falls back to a fresh
            // scan.
            fsDatfile saveFSDatFile = null;               //newparamater
            FileStream fileStream = null;                 //fileStream
            BinaryFormatter binaryFormatter = null;       //binaryFormatter

            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                // The shared-memory write runs before the null check; ESMFileSysSharedMemorySet
                // makes its own null check and returns.
                if (setActionFlg == true)
                {
                    // get data
                    ESMFileSysSharedMemorySet(7);
                }
                
                if (fileSysInstance == null)
                {
                    // log output
                    string[] msgArray = { "<<---out--->> fileSysInstance is null" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray);
                    return;
                }

                // Get fsDatfile
                try
                {
                    saveFSDatFile = new fsDatfile(fileSysInstance.fileSystemConfig, fileSysInstance.fileSystemTotalNumber,
                        fileSysInstance.fileSystemInstanceList);
                }
                catch (Exception e)
                {
                    //log output
                    string[] msgArray = { "Failure [new fsDatfile()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                    throw e.GetBaseException();
                }

                // Create FileStream
                try
                {
                    // FileMode.Create truncates an existing file, so the earlier content is gone
                    // once this succeeds.
                    fileStream = new FileStream(ESMStrgFsCommon.StrgFsConstant.ESM_FS_DATFILENAME, FileMode.Create, FileAccess.Write);
                }
                catch (Exception e)
                {
                    //log output
                    string[] msgArray = { "Failure [new FileStream()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }

                //Gets the instance of the BinaryFormatter
                try
                {
                    // No binder is set for writing; only reading through ESMFileSysCreateInstance
                    // restricts types.
                    binaryFormatter = new BinaryFormatter();
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [new BinaryFormatter()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }

                //The serialization is executed
                try
                {
                    binaryFormatter.Serialize(fileStream, saveFSDatFile);
                }
                catch (Exception e)
                {
                    // log output
                    string[] msgArray = { "Failure [binaryFormatter.Serialize()]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                    throw e.GetBaseException();
                }

                // log output
                string[] msgArray2 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

            }
            catch (Exception e)
            {
                // log output
                string[] msgArray3 = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray3);

                throw new Exception("Failure [ESMFileSysDatFileCreate()]");
            }
            finally
            {
                if (fileStream != null)
                {
                    // The stream is closed on every path, including a failed serialization.
                    fileStream.Close();
                }
            }
        }
        
        /*********************************************************************/
        /*  Name : ESMFileSysSharedMemoryInit                                */
        /*  Detail : Initialize shared memory                                */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSharedMemoryInit()
        {
            // Creates and maps the config, count and disk blocks under the names
            // ESMFileSystemConfig, ESMFileSystemTotalNumber and ESMFileSystem, skipping any block
            // whose handle is already set. The disk block holds fsStructSize bytes per disk; for
            // example, a 200-byte record and 3 disks give a 600-byte block.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                bool lockFlg = false;

                try
                {
                    Monitor.TryEnter(shmLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        throw new SynchronizationLockException("ESMFileSysSharedMemoryInit_Lock");
                    }

                    // Checked before any mapping is made, so a zero count leaves all three blocks
                    // absent and creation fails.
                    if (fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber == 0)
                    {
                        //log output
                        string[] msgArray = { "FileSystemTotalNumber = 0" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        throw new Exception();
                    }

                    /***** Config *****/
                    if (shmMapFsConfig == IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray = { " shmMapFsConfig" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsCFMAP(out shmMapFsConfig, fsConfStructSize, "ESMFileSystemConfig");
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrFsConfig, shmMapFsConfig, fsConfStructSize);
                    }

                    /***** TotalInfo *****/
                    if (shmMapFsTotalNumber == IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray = { " shmMapFsTotalNumber" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsCFMAP(out shmMapFsTotalNumber, fsTotNumStructSize, "ESMFileSystemTotalNumber");
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrFsTotalNumber, shmMapFsTotalNumber, fsTotNumStructSize);
                    }

                    //shared memory
                    if (shmMapFs == IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray = { " shmMap-FS[" + fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber.ToString() + "]" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                        // The size is fixed at creation; a later count change needs
                        // ESMFileSysSharedMemoryDestroy first, as ESMFileSysInfoJudge does.
                        int allocSize = fsStructSize * fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber;

                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsCFMAP(out shmMapFs, allocSize, "ESMFileSystem");
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsMAPFOBJ(out shmPtrFs, shmMapFs, allocSize);
                    }
                }
                finally
                {
                    if (lockFlg)
                        Monitor.Exit(shmLockObj);

                    // log output
                    string[] msgArray = { "<<---out--->>" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                }
            }
            catch (SynchronizationLockException se)
            {
                // log output
                string[] msgArray = { se.GetType().FullName + ":" + se.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                // A lock timeout is rethrown as SynchronizationLockException and other failures as
                // Exception, so callers can tell the two apart.
                throw new SynchronizationLockException("Failure[ESMFileSysSharedMemoryInit()]");
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure[ESMFileSysSharedMemoryInit()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysSharedMemorySet                                 */
        /*  Detail : Shared memory settings                                  */
        /*  Arg  : UInt16 invoker:which to set up shared memory              */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSharedMemorySet(UInt16 invoker)
        {
            // Copies the instance into the blocks chosen by the invoker bits: 0x1 config, 0x2
            // count, 0x4 disk list, so 7 writes all three. A bit whose block is not mapped is
            // skipped without error. A null instance returns before the lock is taken.
            try
            {
                // log output
                string[] msgArray = { "--->>in <<--- invoker[" + invoker.ToString("X") + "]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                bool lockFlg = false;

                try
                {
                    if (fileSysInstance == null)
                    {
                        //log output
                        string[] msgArray2 = { "<<---out--->> fileSysInstance is null" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);

                        return;
                    }

                    Monitor.TryEnter(shmLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        throw new SynchronizationLockException("ESMFileSysSharedMemorySet_Call_[" + invoker.ToString("X") + "]_Lock_["  + shmLockInvoker.ToString("X") + "]");
                    }

                    // Recorded so that the next caller who times out on the lock can log which
                    // bitmask held it.
                    shmLockInvoker = invoker;
                    bool deleteOld = true;

                    /***** Config *****/
                    if ((invoker & 0x1) == 0x1 && shmPtrFsConfig != IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray2 = { " shmPtrFsConfig" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                        FileSysConfigStruct cfgStruct;

                        try
                        {
                            cfgStruct = new FileSysConfigStruct();
                        }
                        catch (Exception e)
                        {
                            //log output
                            string[] msgArray3 = { "Failure [new FileSysConfigStruct()]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray3);

                            throw e.GetBaseException();
                        }

                        // The config object is wrapped in its marshalling struct and copied into
                        // the mapped view at the block start.
                        cfgStruct.fsConf = fileSysInstance.fileSystemConfig;
                        // deleteOld is true, so StructureToPtr frees any marshalled content already
                        // present at the destination before overwriting it.
                        Marshal.StructureToPtr(cfgStruct, shmPtrFsConfig, deleteOld);
                    }

                    /***** TotalInfo *****/
                    if ((invoker & 0x2) == 0x2 && shmPtrFsTotalNumber != IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray3 = { " shmPtrFsTotalNumber" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray3);

                        FileSysTotalNumberStruct fsStructTotNum;

                        try
                        {
                            fsStructTotNum = new FileSysTotalNumberStruct();
                        }
                        catch (Exception e)
                        {
                            //log output
                            string[] msgArray4 = { "Failure [new FileSysTotalNumberStruct()]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray4);

                            throw e.GetBaseException();
                        }

                        fsStructTotNum.fsTotNum = fileSysInstance.fileSystemTotalNumber;
                        Marshal.StructureToPtr(fsStructTotNum, shmPtrFsTotalNumber, deleteOld);
                    }

                    /***** FS *****/
                    if ((invoker & 0x4) == 0x4 && shmPtrFs != IntPtr.Zero)
                    {
                        //log output
                        string[] msgArray4 = { " shmPtrFs" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray4);

                        // Record i is written at shmPtrFs + i × fsStructSize, one record per list
                        // entry. The list therefore must not hold more entries than the count the
                        // block was sized with.
                        IntPtr tmpPtrAddr = shmPtrFs;

                        foreach (ESM_FileSystem item in fileSysInstance.fileSystemInstanceList)
                        {
                            FileSysStruct fileSysStruct;
                            try
                            {
                                fileSysStruct = new FileSysStruct();
                            }
                            catch (Exception e)
                            {
                                // log output
                                string[] msgArray5 = { "Failure [new FileSysStruct()]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray5);

                                throw e.GetBaseException();
                            }

                            fileSysStruct.fileSystem = item;

                            Marshal.StructureToPtr(fileSysStruct, tmpPtrAddr, deleteOld);

                            try
                            {
                                // Address arithmetic goes through ToInt64, so the pointer advances
                                // correctly in both 32-bit and 64-bit processes.
                                tmpPtrAddr = new IntPtr(tmpPtrAddr.ToInt64() + fsStructSize);
                            }
                            catch (Exception e)
                            {
                                // log output
                                string[] msgArray6 = { "Failure [new IntPtr()]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray6);

                                throw e.GetBaseException();
                            }
                        }
                    }
                }
                finally
                {
                    if (lockFlg)
                        Monitor.Exit(shmLockObj);

                    // log output
                    string[] msgArray6 = { "<<---out--->>" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray6);
                }
            }
            catch (SynchronizationLockException se)
            {
                // log output
                string[] msgArray = { se.GetType().FullName + ":" + se.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new SynchronizationLockException("Failure[ESMFileSysSharedMemorySet()]");
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure[ESMFileSysSharedMemorySet()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysSharedMemoryGet                                 */
        /*  Detail : Get from shared memory                                  */
        /*  Arg  : UInt16 invoker:which to get from shared memory            */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSharedMemoryGet(UInt16 invoker)
        {
            // Copies the blocks chosen by the invoker bits back into the instance, each replacing
            // the matching field: 0x1 config, 0x2 count, 0x4 disk list. A null instance returns
            // before the lock is taken, and a bit whose block is not mapped leaves that field
            // unchanged.
            try
            {
                // log output
                string[] msgArray = { "--->>in <<--- invoker[" + invoker.ToString("X") + "]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);

                bool lockFlg = false;

                try
                {
                    if (fileSysInstance == null)
                    {
                        // log output
                        string[] msgArray2 = { "<<---out--->> fileSysInstance is null" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);

                        return;
                    }

                    Monitor.TryEnter(shmLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        throw new SynchronizationLockException("ESMFileSysSharedMemoryGet_Call_[" + invoker.ToString("X") + "]_Lock_["  + shmLockInvoker.ToString("X") + "]");
                    }

                    shmLockInvoker = invoker;

                    List<ESM_FileSystem> tmpFileSysInstList = null;

                    //Config
                    if ((invoker & 0x1) == 0x1 && shmPtrFsConfig != IntPtr.Zero)
                    {
                        // log output
                        string[] msgArray2 = { " shmPtrFsConfig" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);

                        FileSysConfigStruct fsConfigStruct;

                        fsConfigStruct = (FileSysConfigStruct)Marshal.PtrToStructure(shmPtrFsConfig, typeof(FileSysConfigStruct));
                        fileSysInstance.fileSystemConfig = fsConfigStruct.fsConf;
                    }

                    //TotalNumber
                    if ((invoker & 0x2) == 0x2 && shmPtrFsTotalNumber != IntPtr.Zero)
                    {
                        // The count is read before the list, so with invoker 7 the record loop
                        // below uses the count from shared memory. With bit 0x4 alone it uses
                        // whatever count the instance already holds.
                        FileSysTotalNumberStruct fsTotalNumStruct;

                        fsTotalNumStruct = (FileSysTotalNumberStruct)Marshal.PtrToStructure(shmPtrFsTotalNumber, typeof(FileSysTotalNumberStruct));
                        fileSysInstance.fileSystemTotalNumber = fsTotalNumStruct.fsTotNum;
                    }

                    //FS
                    if ((invoker & 0x4) == 0x4 && shmPtrFs != IntPtr.Zero)
                    {
                        IntPtr tmpPtrAddr = shmPtrFs;
                        UInt16 fsIdx;

                        try
                        {
                            tmpFileSysInstList = new List<ESM_FileSystem>();
                        }
                        catch (Exception e)
                        {
                            // log output
                            string[] msgArray6 = { "Failure [new List<ESMFileSystem>()]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray6);
                            throw e.GetBaseException();
                        }

                        // Reads fileSystemTotalNumber records at a stride of fsStructSize from the
                        // block start; a count of 0 yields an empty list.
                        for (fsIdx = 0;
                             fsIdx < fileSysInstance.fileSystemTotalNumber.FileSystemTotalNumber;
                             fsIdx++)
                        {
                            FileSysStruct fileSysStruct;
                            try
                            {
                                fileSysStruct = new FileSysStruct();
                            }
                            catch (Exception e)
                            {
                                // log output
                                string[] msgArray5 = { "Failure [new FileSysStruct()]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray5);

                                throw e.GetBaseException();
                            }

                            fileSysStruct = (FileSysStruct)Marshal.PtrToStructure(tmpPtrAddr, typeof(FileSysStruct));

                            tmpFileSysInstList.Add(fileSysStruct.fileSystem);

                            try
                            {
                                tmpPtrAddr = new IntPtr(tmpPtrAddr.ToInt64() + fsStructSize);
                            }
                            catch (Exception e)
                            {
                                // log output
                                string[] msgArray8 = { "Failure [new IntPtr()]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray8);

                                throw e.GetBaseException();
                            }
                        }

                        // The list is replaced only after every record was read, so a failure
                        // partway leaves the previous list in place.
                        fileSysInstance.fileSystemInstanceList = tmpFileSysInstList;
                    }
                }
                finally
                {
                    if (lockFlg)
                        Monitor.Exit(shmLockObj);

                    // log output
                    string[] msgArray7 = { "<<---out--->>" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray7);
                }
            }
            catch (SynchronizationLockException se)
            {
                // log output
                string[] msgArray = { se.GetType().FullName + ":" + se.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new SynchronizationLockException("Failure[ESMFileSysSharedMemoryGet()]");
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure[ESMFileSysSharedMemoryGet()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysSharedMemoryDestroy                              */
        /*  Detail : Free shared memory                                      */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysSharedMemoryDestroy()
        {
            // Unmaps each view, then closes its mapping handle and zeroes both, for each of the
            // three blocks. Presence is judged by the handle. A lock timeout is logged as a
            // warning and the release goes ahead without the lock.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                bool lockFlg = false;

                try
                {
                    Monitor.TryEnter(shmLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        //even if there is no lock, I have to free, so There was no error in logging
                        string[] msgArray = { "ESMStorageSharedMemoryDestroy_Lock" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray);
                    }

                    /***** Config *****/
                    if (shmMapFsConfig != IntPtr.Zero)
                    {
                        StrgFsWin32.UnmapViewOfFile(shmPtrFsConfig);
                        shmPtrFsConfig = IntPtr.Zero;
                        StrgFsWin32.CloseHandle(shmMapFsConfig);
                        shmMapFsConfig = IntPtr.Zero;
                    }

                    /***** TotalInfo *****/
                    if (shmMapFsTotalNumber != IntPtr.Zero)
                    {
                        StrgFsWin32.UnmapViewOfFile(shmPtrFsTotalNumber);
                        shmPtrFsTotalNumber = IntPtr.Zero;
                        StrgFsWin32.CloseHandle(shmMapFsTotalNumber);
                        shmMapFsTotalNumber = IntPtr.Zero;
                    }

                    /***** Fs *****/
                    if (shmMapFs != IntPtr.Zero)
                    {
                        StrgFsWin32.UnmapViewOfFile(shmPtrFs);
                        shmPtrFs = IntPtr.Zero;
                        StrgFsWin32.CloseHandle(shmMapFs);
                        shmMapFs = IntPtr.Zero;
                    }

                }
                finally
                {
                    if (lockFlg)
                        Monitor.Exit(shmLockObj);

                    // log output
                    string[] msgArray = { "<<---out--->>" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                }
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = {e.GetType().FullName + ":" + e.Message};
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                throw new Exception("Failure[ESMFileSysSharedMemoryDestroy()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysCreateThread                                    */
        /*  Detail : Create the monitoring threads.                          */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMFileSysCreateThread()
        {
            // Service-mode entry point: it builds the instance and then starts the watch thread,
            // and it does so at most once while a thread reference exists. Outside service mode it
            // only logs an error. If building the instance fails, the static is cleared and no
            // thread is started, so a later ESMFileSysInitProvider in service mode fails on the
            // missing thread.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                if (fileSysThread == null)
                {
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_FS);

                    //Get serviceMode before create thread
                    serviceMode = ESMStrgFsCommon.StrgFsCommon.ESMStrgFsGetServiceMode();

                    if (serviceMode == false)
                    {
                        // log output
                        string[] msgArray = { "Failure CreateThread Not Service" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                        return;
                    }

                    //Create ESMStorage Object
                    try
                    {
                        ESMFileSysCreateInstance();
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray = { "Failure ESMFileSysCreateInstance" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        string[] msgArray2 = { e.GetType().FullName + ":" + e.Message };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray2);

                        fileSysInstance = null;

                        return;
                    }

                    //Create thread
                    try
                    {
                        // If thread creation fails, the instance remains built while the thread
                        // stays null.
                        fileSysThread = new Thread(new ThreadStart(ESMFileSysWatch));
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray = { "Failure CreateThread" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                        string[] msgArray2 = { e.GetType().FullName + ":" + e.Message };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray2);

                        return;
                    }

                    // Set before Start so the loop's first condition check passes.
                    running = true;
                    fileSysThread.Start();
                }
                else
                {
                    string[] msgArray = { "Failure [Thread Created]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                    return;
                }

                // log output
                string[] msgArray3 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray3);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysCreateThread()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysThreadExit                                      */
        /*  Detail : Destroy the monitoring threads.                         */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMFileSysThreadExit()
        {
            // Saves the data file first, then waits for the watch thread to be asleep between
            // passes before stopping it. It checks the state up to 50 times with a 100 ms pause
            // between checks, with no pause after the last, so it waits about 4.9 s. If the thread
            // never reaches WaitSleepJoin, only running is cleared, and the loop ends after its
            // current sleep.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                // create DAT file
                ESMFileSysDatFileCreate(false);

                if (fileSysThread != null)
                {
                    for (UInt16 cnt = 1; cnt <= 50; cnt++)
                    {
                        if (fileSysThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                        {
                            running = false;
                            // log output
                            string[] msgArray = { "fileSysThread.Abort" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                            // Abort raises ThreadAbortException in ESMFileSysWatch, which logs it;
                            // Join then waits for that thread to finish.
                            fileSysThread.Abort();

                            // log output
                            string[] msgArray2 = { "fileSysThread.Join" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
                            fileSysThread.Join();
                            break;
                        }

                        if (cnt == 50)
                        {
                            // log output
                            string[] msgArray = { "Failure fileSysThread Forcing End" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                            running = false;
                            break;
                        }

                        Thread.Sleep(100);
                    }
                }

                // log output
                string[] msgArray3 = { "<<---out--->>" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray3);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = {e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                throw new Exception("Failure [ESMFileSysThreadExit()]");
            }
            finally
            {
                // The reference is cleared even if stopping failed, so ESMFileSysGetThreadSts
                // reports 0 and ESMFileSysCreateThread may start a new thread.
                fileSysThread = null;
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(new string[] { "FSThread End" });
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysGetThreadSts                                    */
        /*  Detail : Gets the state of execution of the monitoring threads   */
        /*  Arg  :                                                           */
        /*  Ret  : UInt32  0:Thread stop  1:Thread running                   */
        /*********************************************************************/
        public static UInt32 ESMFileSysGetThreadSts()
        {
            // Returns 1 when running and 0 when stopped. Outside service mode, with no thread
            // reference, or with a state exactly equal to Aborted or Stopped, it returns 0. Every
            // other state, including Unstarted and AbortRequested, returns 1, and so does any
            // exception raised here.
            try
            {
                // log output
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(new string[] { "--->>in <<---" });

                serviceMode = ESMStrgFsCommon.StrgFsCommon.ESMStrgFsGetServiceMode();

                if (serviceMode == false)
                {
                    // log output
                    string[] msgArray = { "<<---out--->> return [0:not servicemode] " };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                    return 0;
                }

                if (fileSysThread == null)
                {
                    // log output
                    string[] msgArray = { "<<---out--->> return [0:Thread is Null] " };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                    return 0;
                }

                if ((fileSysThread.ThreadState == System.Threading.ThreadState.Aborted) || (fileSysThread.ThreadState == System.Threading.ThreadState.Stopped))
                {
                    // log output
                    string[] msgArray = { "<<---out--->> return [0:Thread Stopped] " };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
                    return 0;
                }

                // log output
                string[] msgArray2 = { "<<---out--->> return [1]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray2);
                return 1;
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                return 1;
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysWatch                                           */
        /*  Detail : monitoring thread                                       */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysWatch()
        {
            // Loop of the monitor thread: reconcile, save the data file if the reconcile
            // succeeded, then sleep MonitorCycle seconds. A failure in either step is logged as a
            // warning and the loop goes on. An exception outside those two handlers, such as a
            // null instance when the sleep time is read, ends the loop and is rethrown on this
            // thread.
            bool datFileFlg = false;

            try
            {
                // log output
                string[] msgArray = { "FSThread Start" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArray);

                while (running)
                {
                    /***** Get Information *****/
                    try
                    {
                        ESMFileSysWatchProc();
                        datFileFlg = true;
                    }
                    catch (Exception e)
                    {
                        // log output
                        string[] msgArray2 = { "Failure Get Data" };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);

                        string[] msgArray3 = { e.GetType().FullName + ":" + e.Message };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray3);

                        datFileFlg = false;
                    }

                    /***** Write .DAT File *****/
                    if (datFileFlg == true)
                    {
                        try
                        {
                            ESMFileSysDatFileCreate(false);
                        }
                        catch (Exception e)
                        {
                            // log output
                            string[] msgArray2 = { "Failure Write DatFile" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray2);

                            string[] msgArray3 = { e.GetType().FullName + ":" + e.Message };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputWarningLog(msgArray3);
                        }
                    }

                    // log output
                    string[] msgArray4 = { "Thread.Sleep...start[" + (fileSysInstance.fileSystemConfig.MonitorCycle * 1000).ToString() + "]" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray4);

                    // The cycle is read on every pass, so a changed MonitorCycle applies from the
                    // next sleep; for example, 60 gives 60,000 ms and 3600 gives 3,600,000 ms.
                    Thread.Sleep(fileSysInstance.fileSystemConfig.MonitorCycle * 1000);

                    // log output
                    string[] msgArray5 = { "Thread.Sleep...end" };
                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray5);
                }
            }
            catch (ThreadAbortException te)
            {
                // log output
                string[] msgArray = { te.GetType().FullName + ":" + te.Message };
                // The runtime raises ThreadAbortException again at the end of this catch, so the
                // thread ends after the finally block logs the stop.
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysWatch()]");
            }
            finally
            {
                // log output
                string[] msgArray = { "FSThread Stop" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputDebugLog(msgArray);
            }
        }
        
        /*********************************************************************/
        /*  Name : ESMFileSysWatchProc                                       */
        /*  Detail : monitoring Process                                      */
        /*  Arg  :                                                           */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        static void ESMFileSysWatchProc()
        {
            // Reconciles once and wraps any failure in a generic exception, which ESMFileSysWatch
            // logs as a warning before the next cycle.
            try
            {
                ESMFileSysInfoJudge();
            }
            catch (Exception e)
            {
                // log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                throw new Exception("Failure [ESMFileSysWatchProc()]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMFileSysCommonSetting                                   */
        /*  Detail : common setting                                          */
        /*  Arg  : type, index, value                                        */
        /*  Ret  : bool                                                      */
        /*********************************************************************/
        public static bool ESMFileSysCommonSetting(UInt16 type, UInt16 index, UInt32 value)
        {
            // Applies one setting by type code and returns false on a lock timeout, an unknown
            // type, no acceptable target entry, or any exception, including a failed
            // ESMFileSysInitProvider. On success, while still holding instLockObj, it republishes
            // all three shared-memory blocks and rewrites the data file.
            Boolean findFlg = false;
            bool lockFlg = false;
            bool bRet;

            try
            {
                //Create fsInstance
                if (fileSysInstance == null)
                {
                    ESMFileSysInitProvider();
                }

                lockFlg = false;

                try
                {
                    // The same lock ESMFileSysGetInstance(UInt16) takes, so a change cannot land
                    // in the middle of a refresh.
                    Monitor.TryEnter(ESM_FileSystemCommon.instLockObj, 3000, ref lockFlg);
                    if (lockFlg == false)
                    {
                        // log output
                        string[] msgArray = { "ESMStorageCommonSetting_An instance couldn't be locked." };
                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                        return false;
                    }

                    switch (type)
                    {
                        case FS_CFG_MONITOR_CYCLE:    //Change MonitorCycle

                            // log output
                            string[] msgArrayCycle = { "[MonitorCycle_Change] value:[" + fileSysInstance.fileSystemConfig.MonitorCycle + "->" + value + "]" };
                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArrayCycle);

                            // The value is cast to UInt16 and takes effect from the watch thread's
                            // next sleep.
                            fileSysInstance.fileSystemConfig.MonitorCycle = (UInt16)value;
                            break;

                        case FS_CFG_MONITOR_THRESHOLD:    //Change Monitor

                            findFlg = false;

                            foreach (ESM_FileSystem item in fileSysInstance.fileSystemInstanceList)
                            {
                                // Index is the scan position set by the latest scan, not a drive
                                // name; the first entry with that index decides success or
                                // failure.
                                if (item.Index == index)
                                {
                                    DriveInfo drive = new DriveInfo(item.DeviceID);

                                    // Only fixed drives of at least 100 MB accept a monitor
                                    // change, matching the drives ESMFileSysGetInfo monitors; the
                                    // drive type is read again at this moment.
                                    if (item.Capacity < 100 || drive.DriveType != DriveType.Fixed)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // log output
                                        string[] msgArrayMonitor = { "[MonitorThreshold_Change] Index:[" + index + "] value:[" + item.MonitorThreshold + "->" + value + "]" };
                                        ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArrayMonitor);

                                        // Stored as given; ESMFileSysInfoJudge computes a status
                                        // only when the value is 1 and treats any other value as
                                        // unmonitored.
                                        item.MonitorThreshold = (UInt16)value;
                                        findFlg = true;
                                        break;
                                    }
                                }
                            }

                            if (findFlg == false)
                            {
                                // log output
                                string[] msgArray = { "Setting Failed MonitorThreshold[index:" + index + " MonitorThreshold:" + value + "]" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                                // Returning inside the try still runs the finally, which releases
                                // instLockObj.
                                return false;
                            }

                            break;

                        case FS_CFG_WARNING_THRESHOLD:   //Change WarningThreshold
                        case FS_CFG_FATAL_THRESHOLD:     //Change FatalThreshold

                            findFlg = false;

                            foreach (ESM_FileSystem item in fileSysInstance.fileSystemInstanceList)
                            {
                                if (item.Index == index)
                                {
                                    DriveInfo drive = new DriveInfo(item.DeviceID);

                                    // A threshold is in MB and may not exceed the capacity. For
                                    // example, on a 476,940 MB drive, 500,000 is refused and
                                    // 50,000 is accepted. Warning and fatal are not compared with
                                    // each other, and the default fields are left unchanged.
                                    if (item.Capacity < 100 || item.Capacity < value || drive.DriveType != DriveType.Fixed)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        if (type == FS_CFG_WARNING_THRESHOLD)
                                        {
                                            // log output
                                            string[] msgArrayWarn = { "[WarningThreshold_Change] Index:[" + index + "] value:[" + item.WarningThreshold + "->" + value + "]" };
                                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArrayWarn);

                                            item.WarningThreshold = value;
                                        }
                                        else
                                        {
                                            // log output
                                            string[] msgArrayFatal = { "[FatalThreshold_Change] Index:[" + index + "] value:[" + item.FatalThreshold + "->" + value + "]" };
                                            ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArrayFatal);

                                            item.FatalThreshold = value;
                                        }

                                        findFlg = true;
                                        break;
                                    }
                                }
                            }

                            if (findFlg == false)
                            {
                                if (type == FS_CFG_WARNING_THRESHOLD)
                                {
                                    //log output
                                    string[] msgArray = { "Setting Failed WarningThreshold[index:" + index + " WarningThreshold:" + value + "]" };
                                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                                }
                                else
                                {
                                    //log output
                                    string[] msgArray = { "Setting Failed FatalThreshold[index:" + index + " FatalThreshold:" + value + "]" };
                                    ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);
                                }

                                return false;
                            }
                            break;

                        default:
                            {
                                // log output
                                string[] msgArray = { "Setting Failed" };
                                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                                return false;
                            }
                    }

                    //****************************************
                    //Set shared memory
                    ESMFileSysSharedMemorySet(7);
                    
                    //Create DAT file
                    ESMFileSysDatFileCreate(false);
                }
                finally
                {
                    // Released only when it was taken, including after the early false returns.
                    if (lockFlg)
                        Monitor.Exit(instLockObj);
                }

                //log output
                string[] msgArraySuccess = { "Set of values was successful" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputInfoLog(msgArraySuccess);
                bRet = true;
            }
            catch (Exception e)
            {
                //log output
                string[] msgArray = { e.GetType().FullName + ":" + e.Message };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray);

                //log output
                string[] msgArray2 = { "Failure [ESMFileSysCommonSetting()]" };
                ESMStrgFsCommon.StrgFsCommon.ESMStrgFsOutputErrorLog(msgArray2);

                // The exception type and message are only logged; callers see just false.
                bRet = false;
            }

            return bRet;
        }
    }
}
