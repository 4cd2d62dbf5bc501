using System;
using System.Management.Instrumentation;
using System.Collections.Generic;
using System.Threading;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Class of LiquidLeakage sensor
    /// </summary>
    [ManagementEntity]
    public class ESM_LiquidLeakageSensor : ESM_Sensor
    {

        #region RasIOCTL
        /// <summary>
        /// I/O Control Code
        /// </summary>
        public static readonly uint[] IO_CONTROL_LIST = new uint[]{
            0x810D3FC0u,
            0x810D3FC4u,
        };
        #endregion

        #region Private Member Variable
        /// <summary>
        /// Device file name
        /// </summary>
        private static readonly string DEVICE_FILE_NAME = "\\\\.\\ESMWATER";

        /// <summary>
        /// Number of items in WMI alerts
        /// </summary>
        private static readonly int ALERT_VALUE_NUMBER = 3;

        /// <summary>
        /// The number of LiquidLeakage sensor
        /// </summary>
        private static int numberOfSensor = 0;

        /// <summary>
        /// Offset value
        /// </summary>
        private static int offset = 0;

        /// <summary>
        /// object for thread synchronization
        /// </summary>
        private static readonly Object syncObject = new Object();

        /// <summary>
        /// List of LiquidLeakage sensor Data
        /// </summary>
        private static List<ESM_LiquidLeakageSensor> liquidLeakageSensorData = new List<ESM_LiquidLeakageSensor>();

        /// <summary>
        /// TraceLogWS utility
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// Interval time to wait for the status to stabilize
        /// </summary>
        private static int waitTime = DEFAULT_WAIT_TIME;

        /// <summary>
        /// Log Limit
        /// </summary>
        private static LogLimit updateInstanceLogLimit = new LogLimit(SoftWareInfomation.LOG_LIMIT_UPDATE_INSTANCE);

        /// <summary>
        /// Registry Utility
        /// </summary>
        private static IRegistryUtil registryUtil;

        /// <summary>
        /// WinAPI Accessor
        /// </summary>
        private static IWin32ApiAccessor rasDriver;

        #endregion

        #region Public Member Variable

        /// <summary>
        /// List of LiquidLeakage sensor Data
        /// </summary>
        public static List<ESM_LiquidLeakageSensor> LiquidLeakageSensorData
        {
            // Callers get the live list, not a copy, and UpdateInstance removes entries from it
            // under syncObject; reading it outside that lock can see the list change
            // mid-iteration.
            get { return liquidLeakageSensorData; }
        }

        /// <summary>
        /// The number of LiquidLeakage sensor instance
        /// </summary>
        public static int NumberOfInstance
        {
            // The count drops as sensors reported as not implemented are removed, so a zero here
            // keeps StartMonitoringThread from starting a LiquidLeak thread.
            get { return liquidLeakageSensorData.Count; }
        }

        #endregion

        #region Constructor / Decstructor
        /// <summary>
        /// Construction for list
        /// </summary>
        static ESM_LiquidLeakageSensor()
        {
            // Registry Utility
            registryUtil = RegistryUtil.GetInstace();
            // WinAPI Accessor
            rasDriver = Win32ApiAccessor.GetInstace();

            // The registry and driver accessors are assigned first because Initialize and
            // UpdateInstance both use them.
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "LiquidLeakage sensor information initialization starts");

            // Initializing
            Initialize();

            // This first pass reads every sensor once, so sensors the driver reports as not
            // implemented are dropped before any client enumerates them.
            UpdateInstance();
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "LiquidLeakage sensor information initialization ends");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Sensor nmae</param>
        /// <param name="sensorType">Sensor type</param>
        /// <param name="detailSensorType">Detail sensor type</param>
        /// <param name="isShutdown">Presence of shutdown</param>
        /// <param name="ioControlCode">I/O Control Code</param>
        /// <param name="sensorNumber">Sensor number</param>
        /// <param name="sensorID">Sensor ID</param>
        public ESM_LiquidLeakageSensor(string name, SensorType sensorType, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorNumber, int sensorID)
            : base(name, sensorType, detailSensorType, isShutdown, ioControlCode, sensorNumber, sensorID)
        {

            // create instance log output
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, name + "(" + sensorType + ") is created");

            // These are static fields, so every instance created here resets the shared accessors
            // for all sensors of this type.
            registryUtil = RegistryUtil.GetInstace();
            rasDriver = Win32ApiAccessor.GetInstace();

            // Monitoring is enabled or disabled per sensor from the registry, keyed by sensorID.
            isMonitoringEnable = registryUtil.ObtainMonitoringSetting(sensorID);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Sensor nmae</param>
        /// <param name="ioControlCode">I/O Control Code</param>
        /// <param name="sensorNumber">Sensor number</param>
        /// <param name="sensorID">Sensor ID</param>
        /// <param name="registry">Registry Utility</param>
        /// <param name="win32Api">WinAPI Accessor</param>
        public ESM_LiquidLeakageSensor(string name, uint ioControlCode, int sensorNumber, int sensorID, IRegistryUtil registry, IWin32ApiAccessor win32Api)
            : base(name, SensorType.LiquidLeak, DetailSensorType.Undefined, true, ioControlCode, sensorNumber, sensorID)
        {
            // This constructor replaces the shared static accessors for the whole class, not just
            // for this instance, and always enables monitoring.
            registryUtil = registry;
            rasDriver = win32Api;
            this.isMonitoringEnable = true;
            this.sensorID = sensorID;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ESM_LiquidLeakageSensor()
        {
            // The destructor only logs; the level is INFO while monitoring threads run and DEBUG
            // otherwise.
            if (ESM_SensorConfig.IsMonitoring())
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Destructor of " + this.Name + " is called");
            }
            else
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "Destructor of " + this.Name + " is called");
            }
        }

        #endregion

        #region public Method
        /// <summary>
        /// Enumeration of LiquidLeakage sensor instance
        /// </summary>
        /// <returns>List of sensor Data</returns>
        [ManagementEnumerator]
        public static IEnumerable<ESM_LiquidLeakageSensor> Enumerate()
        {
            // Every WMI enumeration does a full driver read first, including the stabilization
            // wait when a status changed.
            UpdateInstance();

            return liquidLeakageSensorData;
        }

        /// <summary>
        /// Get action method
        /// </summary>
        /// <param name="name">Get key name</param>
        /// <returns>Sensor data of name is key</returns>
        [ManagementBind]
        public static ESM_LiquidLeakageSensor GetAction(string name)
        {
            try
            {
                // Binding refreshes all sensors first; an unknown name or any exception returns
                // null instead of throwing to the WMI client.
                UpdateInstance();

                foreach (ESM_LiquidLeakageSensor sensor in liquidLeakageSensorData)
                {
                    // Names are compared case-sensitively with ordinal string equality.
                    if (name == sensor.Name)
                    {
                        return sensor;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, ex.Message + " Failure to get action of " + name);
                return null;
            }
        }

        /// <summary>
        /// Sensor Status update
        /// </summary>
        public static void UpdateInstance()
        {
            // The device is opened and closed on every update, so no handle is kept between calls.
            bool isSensorStatusChanged = false;
            IntPtr handleFile = Win32ApiAccessor.INVALID_HANDLE_VALUE;
            log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Liquid leakage sensor update starts.");
            // The lock serializes WMI requests and monitoring threads, which would otherwise read
            // the device and change the list at the same time.
            lock (syncObject)
            {
                try
                {
                    handleFile = rasDriver.CreateHandleFile(DEVICE_FILE_NAME);
                    if (Win32ApiAccessor.INVALID_HANDLE_VALUE == handleFile)
                    {
                        // Errors go through updateInstanceLogLimit so repeated failures on each
                        // sampling cycle don't flood the log.
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "INVALID_HANDLE_VALUE is returned from Water device.", ref updateInstanceLogLimit);
                        return;
                    }
                    for (int i = 0; i < LiquidLeakageSensorData.Count; i++)
                    {
                        LiquidLeakageSensorData[i].Update(handleFile);
                        if (liquidLeakageSensorData[i].IsStatusChanged())
                        {
                            isSensorStatusChanged = true;
                        }
                    }
                    // Walking backwards keeps the remaining indexes valid while entries are
                    // removed.
                    for (int index = liquidLeakageSensorData.Count - 1; index >= 0; index--)
                    {
                        if (!LiquidLeakageSensorData[index].IsImplemented)
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "SensorID:" + liquidLeakageSensorData[index].sensorID + " is removed from Monitoring target.");
                            LiquidLeakageSensorData.Remove(liquidLeakageSensorData[index]);
                        }
                    }
                    // A changed status is re-read after waitTime; an alert is only sent if the
                    // change is still there, so a short blip raises no alert.
                    if (isSensorStatusChanged)
                    {
                        WaitTime();
                        for (int j = 0; j < LiquidLeakageSensorData.Count; j++)
                        {
                            if (LiquidLeakageSensorData[j].IsStatusChanged() && LiquidLeakageSensorData[j].VerifyStatusChange(handleFile))
                            {
                                LiquidLeakageSensorData[j].SendAlert();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, ex.Message, ref updateInstanceLogLimit);
                }
                finally
                {
                    // The handle is closed on every path, including the early return and
                    // exceptions, because the return inside try still runs finally.
                    if (handleFile != Win32ApiAccessor.INVALID_HANDLE_VALUE)
                    {
                        try
                        {
                            rasDriver.CloseHandleFile(handleFile);
                        }
                        catch (Exception ex)
                        {
                            log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, ex.Message + " Failure to close handle file of LiquidLeakage sensor");
                        }
                    }
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Liquid leakage sensor update is finished.");
                }
            }
        }
        #endregion

        #region protected Method
        /// <summary>
        /// Create instance of LiquidLeakage sensor
        /// </summary>
        /// <param name="name">Sensor name</param>
        /// <param name="detailSensorType">Detailed sensor type</param>
        /// <param name="isShutdown">Presence of shutdown</param>
        /// <param name="ioControlCode">I/O Control Code</param>
        /// <param name="sensorID">Sensor ID</param>
        protected static void CreateInstance(string name, DetailSensorType detailSensorType, bool isShutdown, uint ioControlCode, int sensorID)
        {
            // The sensor number comes from where ioControlCode sits in IO_CONTROL_LIST.
            int sensorNumber = ESM_Sensor.ObtainSensorNumber(ioControlCode, IO_CONTROL_LIST);
            // Shutdown is always passed as true here, whatever the isShutdown argument holds.
            ESM_LiquidLeakageSensor sensorInstance = new ESM_LiquidLeakageSensor(name, SensorType.LiquidLeak, detailSensorType, true, ioControlCode, sensorNumber, sensorID);
            liquidLeakageSensorData.Add(sensorInstance);
        }

        /// <summary>
        /// Initializing of LiquidLeakage sensor information.
        /// </summary>
        protected static void Initialize()
        {

            // Clearing first means a failed registry read leaves an empty list, not stale sensors.
            liquidLeakageSensorData.Clear();
            try
            {
                numberOfSensor = registryUtil.ObtainSensorNumber(SensorType.LiquidLeak);
                offset = registryUtil.ObtainSensorOffset(SensorType.LiquidLeak);
                // waitTime is read before the UNKNOWN check, so it is updated even when sensor
                // information is missing.
                waitTime = registryUtil.ObtainWaitTime();
                if (ESM_Sensor.UNKNOWN == numberOfSensor || ESM_Sensor.UNKNOWN == offset)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, " Basic information of LiquidLeakage sensor is nothing");
                    return;
                }
            }
            catch (Exception ex)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, ex.Message + " Failure to create LiquidLeakage sensor instance");
                return;
            }

            // Sensor IDs run from offset up to offset + numberOfSensor - 1; for example offset 10
            // and count 2 give IDs 10 and 11.
            for (int sensorID = offset; sensorID < numberOfSensor + offset; sensorID++)
            {
                string name = registryUtil.ObtainSensorName(sensorID);
                uint ioControlCode = registryUtil.ObtainIoControlCode(sensorID);
                // IDs without an I/O control code in the registry get no instance and no registry
                // initialization.
                if (ESM_Sensor.UNKNOWN_IO_CONTROL_CODE != ioControlCode)
                {
                    registryUtil.InitRegistry(sensorID, SensorType.LiquidLeak);
                    bool isShutdown = true;
                    DetailSensorType detailSensorType = DetailSensorType.Undefined;
                    CreateInstance(name, detailSensorType, isShutdown, ioControlCode, sensorID);
                }
            }
        }

        /// <summary>
        /// Update the monitoring settings
        /// </summary>
        public static void ObtainMonitoringSetting()
        {
            foreach (ESM_LiquidLeakageSensor instance in liquidLeakageSensorData)
            {
                instance.isMonitoringEnable = registryUtil.ObtainMonitoringSetting(instance.sensorID);
            }
        }

        /// <summary>
        /// Update the shutdown settings
        /// </summary>
        public static void ObtainShutdownSetting()
        {
            foreach (ESM_LiquidLeakageSensor instance in liquidLeakageSensorData)
            {
                // Shutdown is always forced to true for leak sensors, so a changed shutdown
                // setting in the registry has no effect here.
                instance.isShutdown = true;
            }
        }

        /// <summary>
        /// Clear the list of sensor data
        /// </summary>
        protected static void ClearListData()
        {
            ESM_LiquidLeakageSensor.liquidLeakageSensorData.Clear();
        }
        #endregion

        #region Overrides Member Method
        /// <summary>
        /// Determine the current status of LiquidLeakage sensor
        /// </summary>
        /// <param name="previousStatus">Previous status</param>
        /// <returns>Current status</returns>
        protected override SensorStatus ObtainCurrentStatus(SensorStatus previousStatus)
        {
            // Reading 0 means Normal and 1 means UpperCritical; any other value is Unknown.
            if (0 == currentReading)
            {
                return SensorStatus.Normal;
            }

            if (1 == currentReading)
            {
                return SensorStatus.UpperCritical;
            }

            return SensorStatus.Unknown;
        }


        /// <summary>
        /// Get the current value obtained from the LiquidLeakage sensor driver
        /// </summary>
        /// <param name="handleFile">Device file handle</param>
        /// <returns>Current value</returns>
        protected override int ObtainCurrentReading(IntPtr handleFile)
        {
            try
            {
                return rasDriver.GetCurrentReading(handleFile, this.ioControlCode, this.sensorID);
            }
            catch (SensorIsNotImplementedException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Outputting WMI alerts is created.
        /// </summary>
        /// <param name="alertInfo">Message</param>
        /// <param name="localeID"> Locale ID</param>
        /// <returns>Array of WMI alerts item</returns>
        protected override object[] CreateAlertValues(string[] alertInfo, SoftWareInfomation.LocaleID localeID)
        {
            // Only three values are sent; alertInfo and localeID are not used here.
            object[] values = new object[ALERT_VALUE_NUMBER];

            values[0] = DateTime.Now;           // Creation date and time
            values[1] = sensorNumber;           // Sensor Number
            values[2] = this.Name;              // Sensor Name

            return values;
        }

        /// <summary>
        /// Update the threshold
        /// </summary>
        /// <param name="handleFile">Device file handle</param>
        protected override void UpdateThreshold(IntPtr handleFile)
        {
            // LiquidLeakage sensors are not updated Thresholds
            InitThresholdValue();
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Wait for status to stabilize
        /// </summary>
        private static void WaitTime()
        {
            // waitTime is in milliseconds and blocks while syncObject is held, so other updates
            // wait this long too.
            Thread.Sleep(ESM_LiquidLeakageSensor.waitTime);
        }
        #endregion


    }
}
