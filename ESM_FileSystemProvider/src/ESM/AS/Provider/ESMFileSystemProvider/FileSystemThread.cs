namespace ESM.AS.Provider.ESMFileSystemProvider
{
    using System;
    using System.Management.Instrumentation;

    using ESM.AS.Provider.ESMStrgFsCommon;
    /// <summary>
    /// File system monitoring thread provider
    /// </summary>
    [Serializable()]
    [ManagementEntity(Singleton = true)]
    public class ESM_FileSystemThread
    {
        /// <summary>
        /// Thread operation flag
        /// </summary>
        [ManagementProbe]
        public UInt32 ThreadRunning
        {
            // The value is read from the common layer on every get rather than stored, so an
            // instance from any bind reports the current thread state.
            get
            {
                return ESM_FileSystemCommon.ESMFileSysGetThreadSts();
            }
        }

        /// <summary>
        /// Starting filesystem monitoring thread
        /// </summary>
        /// <returns></returns>
        [ManagementTask]
        public static UInt32 StartMonitoringThread()
        {
            // A nonzero status means failure; exceptions also return this value.
            UInt32 rtnStatus = 0x0FFFFFFF;

            try
            {

                StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_FS);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_FileSystemThread_StartMonitoringThread_Start---");

                StrgFsCommon.ESMStrgFsOutputInfoLog("FS_StartThread called");

                //monitoring thread startup
                ESM_FileSystemCommon.ESMFileSysCreateThread();

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_FileSystemThread_StartMonitoringThread_End---");

                // Success is reported only if the status reads 1 right after the start request.
                // Any other reading returns the failure status even though no exception occurred.
                if (1 == ESM_FileSystemCommon.ESMFileSysGetThreadSts())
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

        /// <summary>
        /// Ending filesystem monitoring thread
        /// </summary>
        /// <returns></returns>
        [ManagementTask]
        public static UInt32 StopMonitoringThread()
        {
            UInt32 rtnStatus = 0x0FFFFFFF;

            try
            {
                StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_FS);
                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_FileSystemThread_StopMonitoringThread_Start---");
                
                StrgFsCommon.ESMStrgFsOutputInfoLog("FS_StopThread called");

                //monitoring thread stop
                ESM_FileSystemCommon.ESMFileSysThreadExit();

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_FileSystemThread_StopMonitoringThread_End---");

                // Success is reported only if the status reads 0 right after the stop request.
                // Otherwise the failure status is returned.
                if (0 == ESM_FileSystemCommon.ESMFileSysGetThreadSts())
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

        //File system monitoring thread status information
        [ManagementBind]
        public static ESM_FileSystemThread ESMFileSysThreadGetAction()
        {
            // A fresh object is enough for each bind because the only probe reads shared state
            // from the common layer.
            return new ESM_FileSystemThread();
        }
    }
}
namespace ESM.AS.Provider.ESMFileSystemProvider
{
    using System;

    /// <summary>
    /// struct
    /// Serialized data
    /// </summary>
    public struct FileSysConfigStruct
    {
        /// <summary>
        /// filesystem config structure
        /// </summary>
        public ESM_FileSystemConfig fsConf;
    }

    /// <summary>
    /// struct
    /// Serialized data
    /// </summary>
    public struct FileSysStruct
    {
        /// <summary>
        /// filesystem instance structure
        /// </summary>
        public ESM_FileSystem fileSystem;
    }

    /// <summary>
    /// struct
    /// Serialized data
    /// </summary>
    public struct FileSysTotalNumberStruct
    {
        /// <summary>
        /// filesystem total number structure
        /// </summary>
        public ESM_FileSystemTotalNumber fsTotNum;

    }

}
