using System;
using System.Management.Instrumentation;
using System.Collections.Generic;
using System.Threading;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Class of SensorConfig
    /// </summary>
    [ManagementEntity(Singleton = true)]
    public class ESM_SensorConfig
    {
        /// <summary>
        /// Log level definition
        /// </summary>
        public enum LogLevel : uint
        {
            /// <summary>
            /// Error message
            /// </summary>
            ERROR = 1,
            /// <summary>
            /// Warn message
            /// </summary>
            WARN = 2,
            /// <summary>
            /// Infomation message
            /// </summary>
            INFO = 3,
            /// <summary>
            /// Debug message
            /// </summary>
            DEBUG = 4,
            /// <summary>
            /// Trace messsge
            /// </summary>
            TRACE = 5,
        }

        /// <summary>
        /// Return code
        /// </summary>
        public struct WmiReturnCode
        {
            /// <summary>
            /// successful completion
            /// </summary>
            public const uint SUCCESS = 0x0;

            /// <summary>
            /// Failed
            /// </summary>
            public const uint FAILURE = 0xFFFFFFFF;
        }

        #region Singleton instances
        /// <summary>
        /// Instance of ESM_SensorConfig
        /// </summary>
        private static ESM_SensorConfig sensorConfig;

        #endregion

        #region Private variable

        /// <summary>
        /// object for thread synchronization
        /// </summary>
        private static readonly Object syncObject = new Object();

        /// <summary>
        /// TraceLogWS utility
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// monitoring thread list
        /// </summary>
        private static List<Thread> monitorningThread = new List<Thread>();

        /// <summary>
        /// Registry Utility
        /// </summary>
        private static IRegistryUtil registryUtil = RegistryUtil.GetInstace();
        #endregion

        #region Public variable


        /// <summary>
        /// Version of the software
        /// </summary>
        [ManagementProbe]
        public string Version
        {
            get
            {
                try
                {
                    // On any exception the WMI property returns null rather than failing the
                    // query.
                    return SoftWareInfomation.VERSION;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Monitoring thread currently running
        /// </summary>
        [ManagementProbe]
        public uint ThreadRunning
        {
            // Reports 1 while monitoring threads are running and 0 otherwise.
            get { return Convert.ToUInt32(Monitoring.IsEnable); }
        }

        /// <summary>
        /// Value of Sampling in Temperaute
        /// </summary>
        [ManagementProbe]
        public ushort TemperatureInterval
        {
            get { return TemperatureSampling; }
        }
        /// <summary>
        /// Value of Sampling in Application Time
        /// </summary>
        [ManagementProbe]

        public ushort OtherInterval
        {
            get { return OtherSampling; }
        }


        /// <summary>
        /// Value of Temperature Sampling Time
        /// </summary>
        public static ushort TemperatureSampling = ESM_Sensor.DEFAULT_SAMPLING_TIME;
        /// <summary>
        /// Value of Other Sampling Time
        /// </summary>
        public static ushort OtherSampling = ESM_Sensor.DEFAULT_SAMPLING_TIME;


        #endregion

        #region Constructor / Destructor
        /// <summary>
        /// Constructor
        /// </summary>
        private ESM_SensorConfig()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="registry">Registry utility</param>
        protected ESM_SensorConfig(IRegistryUtil registry)
        {
            // This sets the shared static registry accessor for every caller, not just for this
            // instance.
            ESM_SensorConfig.registryUtil = registry;
        }

        /// <summary>
        /// Construction for list
        /// </summary>
        static ESM_SensorConfig()
        {
            // Temperature Sampling Initialization
            TemperatureSampling = ESM_Sensor.DEFAULT_SAMPLING_TIME;
            OtherSampling = ESM_Sensor.DEFAULT_SAMPLING_TIME;
            IWin32ApiAccessor win32Accessor = Win32ApiAccessor.GetInstace();
            // The DLL directory is set before CreateInstance, which reads the sampling times.
            win32Accessor.InitDLLDirectory();

            log.OutputLog((uint)LogLevel.DEBUG, "SensorConfig information initialization starts");

            // create instance
            CreateInstance();

            log.OutputLog((uint)LogLevel.DEBUG, "SensorConfig information initialization ends");
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ESM_SensorConfig()
        {
            log.OutputLog((uint)LogLevel.INFO, "ESM_SensorConfig destructor is called");
            QuitMonitoringThread();
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Create instance
        /// </summary>
        private static void CreateInstance()
        {
            // The singleton is stored before the sampling times are read, so GetAction never
            // returns null after this.
            sensorConfig = new ESM_SensorConfig();
            ObtainTemperatureSamplingTime();
            ObtainOtherSamplingTime();
        }

        /// <summary>
        /// Get action method
        /// </summary>
        /// <returns>Sensor data of name is key</returns>
        [ManagementBind]
        public static ESM_SensorConfig GetAction()
        {
            return sensorConfig;
        }

        /// <summary>
        /// Monitoring thread start
        /// </summary>
        /// <returns>success or fail</returns>
        [ManagementTask]
        public static uint StartMonitoringThread()
        {
            lock (syncObject)
            {
                log.OutputLog((uint)LogLevel.INFO, "-------------------ServiceMode Restart---------------------");
                log.OutputLog((uint)LogLevel.INFO, "Service mode setup starts");

                if (Monitoring.IsEnable)
                {
                    log.OutputLog((uint)LogLevel.INFO, "Service mode has already started");
                    return WmiReturnCode.FAILURE;
                }

                // The flag is set before the threads start, so a second concurrent call under the
                // lock sees it and returns.
                Monitoring.IsEnable = true;
                monitorningThread.Clear();

                // Each sensor type gets its own thread only when it has at least one instance;
                // none gives an empty thread list with monitoring still reported as on.
                if (0 < ESM_TemperatureSensor.NumberOfInstance)
                {
                    monitorningThread.Add(StartMonitorning(ESM_Sensor.SensorType.Temperature));
                }
                if (0 < ESM_FanSensor.NumberOfInstance)
                {
                    monitorningThread.Add(StartMonitorning(ESM_Sensor.SensorType.Fan));
                }

                if (0 < ESM_VoltageSensor.NumberOfInstance)
                {
                    monitorningThread.Add(StartMonitorning(ESM_Sensor.SensorType.Voltage));
                }

                if (0 < ESM_LiquidLeakageSensor.NumberOfInstance)
                {
                    monitorningThread.Add(StartMonitorning(ESM_Sensor.SensorType.LiquidLeak));
                }

                log.OutputLog((uint)LogLevel.INFO, "Success to start Monitoring thread");
                return WmiReturnCode.SUCCESS;
            }
        }

        /// <summary>
        /// Monitoring thread stop
        /// </summary>
        /// <returns>success or fail</returns>
        [ManagementTask]
        public static uint StopMonitoringThread()
        {
            uint ret = WmiReturnCode.SUCCESS;
            lock (syncObject)
            {
                log.OutputLog((uint)LogLevel.INFO, "Monitoring thred stop called");
                if (!Monitoring.IsEnable)
                {
                    log.OutputLog((uint)LogLevel.INFO, "This provider mode is already Non-Service mode");
                    return WmiReturnCode.FAILURE;
                }

                // OR-ing with SUCCESS (0) just passes on FAILURE if any thread failed to stop.
                ret |= ESM_SensorConfig.QuitMonitoringThread();
                log.OutputLog((uint)LogLevel.INFO, "Success to stop Monitoring thred");
                // The flag is cleared even when some threads did not stop in time.
                Monitoring.IsEnable = false;
                return ret;
            }
        }

        /// <summary>
        /// Monitoring Setting update
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <param name="newSetting"> New Monitoring Setting</param>
        /// <returns>success or fail</returns>
        [ManagementTask]
        public static uint SetMonitoringSetting(int sensorID, bool newSetting)
        {
            // The registry is written first; the in-memory settings are reloaded only if that
            // write succeeded.
            bool ret = registryUtil.SetMonitoringSetting(sensorID, newSetting);
            if (ret)
            {
                ReloadMonitoringSetting();
                log.OutputLog((uint)LogLevel.INFO, "Success to update monitoring setting. [sensorID]:" + sensorID);
                return WmiReturnCode.SUCCESS;
            }
            return WmiReturnCode.FAILURE;
        }

        /// <summary>
        /// Shutdown Setting update
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <param name="newSetting">New shutdown setting</param>
        /// <returns>success or fail</returns>
        [ManagementTask]
        public static uint SetShutdownSetting(int sensorID, bool newSetting)
        {
            bool ret = registryUtil.SetShutdownSetting(sensorID, newSetting);
            if (ret)
            {
                // Only fan and voltage sensors reload shutdown settings; leak sensors always keep
                // shutdown set to true.
                ReloadShutdownSetting();
                log.OutputLog((uint)LogLevel.INFO, "Success to update shutdown setting. sensorID:" + sensorID);
                return WmiReturnCode.SUCCESS;
            }
            return WmiReturnCode.FAILURE;
        }

        /// <summary>
        /// Temperature sampling interval setting update
        /// </summary>
        /// <param name="newInterval">Sampling interval</param>
        /// <returns>Processing result</returns>
        [ManagementTask]
        public static uint SetTemperatureInterval(ushort newInterval)
        {
            bool ret = registryUtil.SetInterval(newInterval, ESM_Sensor.SensorType.Temperature);
            if (ret)
            {
                // The value is re-read from the registry, not taken from newInterval.
                ObtainTemperatureSamplingTime();
                return WmiReturnCode.SUCCESS;
            }
            return WmiReturnCode.FAILURE;
        }

        /// <summary>
        /// Other sampling interval setting update
        /// </summary>
        /// <param name="newInterval">Sampling interval</param>
        /// <returns>Processing result</returns>
        [ManagementTask]
        public static uint SetOtherInterval(ushort newInterval)

        {
            bool ret = registryUtil.SetInterval(newInterval, ESM_Sensor.SensorType.Other);
            if (ret)
            {
                ObtainOtherSamplingTime();
                return WmiReturnCode.SUCCESS;
            }
            return WmiReturnCode.FAILURE;
        }

        /// <summary>
        /// Check whether monitoring or testing mode
        /// </summary>
        /// <returns>if true then it's monitoring, otherwise testing mode</returns>
        public static bool IsMonitoring()
        {
            return Monitoring.IsEnable;
        }
        #endregion

        #region Private Method

        /// <summary>
        /// Read monitoring settings from registry and update
        /// </summary>
        private static void ReloadMonitoringSetting()
        {
            ESM_TemperatureSensor.ObtainMonitoringSetting();
            ESM_FanSensor.ObtainMonitoringSetting();
            ESM_VoltageSensor.ObtainMonitoringSetting();
            ESM_LiquidLeakageSensor.ObtainMonitoringSetting();
        }

        /// <summary>
        /// Read shutdown settings from the registry, update
        /// </summary>
        private static void ReloadShutdownSetting()
        {
            ESM_FanSensor.ObtainShutdownSetting();
            ESM_VoltageSensor.ObtainShutdownSetting();
        }
        /// <summary>
        /// Obtain Temperature Sampling Time
        /// </summary>
        private static void ObtainTemperatureSamplingTime()
        {
            // Sampling fields are static, so a monitoring thread picks up a new value when it next
            // reads the field.
            TemperatureSampling = registryUtil.ObtainSamplingTime(ESM_Sensor.SensorType.Temperature);
        }

        /// <summary>
        /// Obtain Application Sampling Time
        /// </summary>
        private static void ObtainOtherSamplingTime()
        {
            OtherSampling = registryUtil.ObtainSamplingTime(ESM_Sensor.SensorType.Other);
        }

        /// <summary>
        /// Start monitorning
        /// </summary>
        /// <param name="sensorType">Sensor Type</param>
        /// <returns>Thread instance</returns>
        private static Thread StartMonitorning(ESM_Sensor.SensorType sensorType)
        {
            log.OutputLog((uint)LogLevel.DEBUG, "Create Monitoring thread of " + sensorType + " sensor");
            Monitoring monitorning = new Monitoring(sensorType);
            Thread thread = new Thread(monitorning.MonitorSensorStatus);
            thread.Start();
            // The name is set after Start, so the thread has no name when it begins running.
            thread.Name = sensorType.ToString();
            log.OutputLog((uint)LogLevel.INFO, thread.Name + Message.MESSAGE_MONITORNING_START);
            return thread;
        }

        /// <summary>
        /// Monitoring thread end
        /// </summary>
        private static uint QuitMonitoringThread()
        {
            uint ret = WmiReturnCode.SUCCESS;

            foreach (Thread thread in monitorningThread)
            {
                // Interrupt wakes a thread blocked in Sleep, Wait or Join; each thread then gets
                // up to 5000 ms to end, so N threads can take up to N × 5 s.
                thread.Interrupt();
                // wait for thread ending
                if (!thread.Join(5000))
                {
                    log.OutputLog((uint)LogLevel.ERROR, "Can not stop " + thread.Name + " monitoring thread");
                    ret = WmiReturnCode.FAILURE;
                }
            }
            return ret;
        }
        #endregion

    }
}
