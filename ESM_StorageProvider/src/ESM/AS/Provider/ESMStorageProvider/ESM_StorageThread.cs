using System;
using System.Management.Instrumentation;
using ESM.AS.Provider.ESMStrgFsCommon;


namespace ESM.AS.Provider.ESMStorageProvider
{
    /// <summary>
    /// Class that defines the instrumentation class and methods/properties
    /// exposed by the instrumentation. This class is instantiated 
    /// dynamically by the Instrumentation.
    /// </summary>
    [System.Serializable()]
    [ManagementEntity(Singleton = true)]
    public class ESM_StorageThread
    {

        /// <summary>
        /// Gets the value of ThreadRunning:
        /// </summary>
        [ManagementProbe]
        public uint ThreadRunning
        {
            get
            {
                // Read live on every query and never cached, so it always reflects the current
                // thread state.
                return ESM_StorageCommon.ESMStorageGetThreadSts();
            }
        }

        /// <summary>
        /// method called when StartThreadMethod is executed
        /// </summary>
        /// 
        [ManagementTask]
        public static uint StartMonitoringThread()
        {
            // 0x0FFFFFFF is the failure result; it is returned unless the status check below
            // succeeds.
            uint retval = 0x0FFFFFFF;

            try
            {

                StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_STRG);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageThread_StartMonitoringThread_Start---");

                StrgFsCommon.ESMStrgFsOutputInfoLog("Strg_StartThread called");

                // Success is judged by the thread status read afterwards, not by this call
                // returning.
                ESM_StorageCommon.ESMStorageCreateThread();

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageThread_StartMonitoringThread_End---");

                // Only a status of 1 after creation counts as started; any other value leaves the
                // failure result.
                if (ESM_StorageCommon.ESMStorageGetThreadSts() == 1)
                {
                    retval = 0;
                }

                return retval;
            }
            catch (Exception ex)
            {
                // Unlike the bind methods, exceptions are not rethrown; the caller only sees the
                // failure value.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);

                return retval;
            }

        }


        /// <summary>
        /// method called when StopThreadMethod is executed
        /// </summary>
        /// 
        [ManagementTask]
        public static uint StopMonitoringThread()
        {
            // 0x0FFFFFFF is the failure result; it is returned unless the status check below
            // succeeds.
            uint retval = 0x0FFFFFFF;

            try
            {

                StrgFsCommon.ESMStrgFsTraceLog(StrgFsCommon.MODULE_STRG);

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageThread_StopMonitoringThread_Start---");

                StrgFsCommon.ESMStrgFsOutputInfoLog("Strg_StopThread called");

                ESM_StorageCommon.ESMStorageThreadExit();

                StrgFsCommon.ESMStrgFsOutputDebugLog("/ESM_StorageThread_StopMonitoringThread_End---");

                // Only a status of 0 after the exit request counts as stopped.
                if (ESM_StorageCommon.ESMStorageGetThreadSts() == 0)
                {
                    retval = 0;
                }

                return retval;
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here, and the caller only sees the failure value.
                StrgFsCommon.ESMStrgFsOutputErrorLog(ex.GetType().FullName + ":" + ex.Message);

                return retval;
            }
        }

        /// <summary>
        /// Static method that returns an instance of the 
        /// ESM_StorageThread class 
        /// managed object in CIMOM.
        /// </summary>
        ///
        [ManagementBind]
        public static ESM_StorageThread ESMStorageThreadGetAction()
        {
            // The class is a singleton with no stored state, so a new object is enough; its
            // property reads the shared thread status.
            return new ESM_StorageThread();


        }


    }
}
