/*
 * Reads and writes sensor configuration under HKEY_LOCAL_MACHINE through one shared instance
 * handed out by GetInstace. Hardware facts for each sensor come from a services path: device type,
 * IO control code, scaling values, thresholds, counts and offsets. The agent's own per-sensor
 * monitoring and shutdown switches, and the sampling cycles, are read from and written to a
 * SOFTWARE path. ReadValueToInt and ReadValueToString turn a missing key or a failed read into
 * ESM_Sensor.UNKNOWN or null. The public methods then map those results onto defaults, exceptions
 * or a false return. Every write goes through WriteValue, which creates keys as needed and
 * rethrows failures.
 */
using System;
using Microsoft.Win32;

namespace ESM.AS.Provider.WS
{
    public class RegistryUtil : IRegistryUtil
    {
        /// <summary>
        /// Register of sensors registry operation instance
        /// </summary>
        private static RegistryUtil registryUtil= new RegistryUtil();

        /// <summary>
        /// Logging control
        /// </summary>
        private static TraceLogWS log = TraceLogWS.GetInstance();

        /// <summary>
        /// Registry operation synchronous method
        /// </summary>
        private static readonly object syncObjectForMonitoring = new object();

        /// <summary>
        /// Monitoring and shutdown writes use separate locks. Each lock orders only calls of its
        /// own kind, so a monitoring write and a shutdown write for the same sensor can overlap.
        /// </summary>
        private static readonly object syncObjectForShutdown = new object();

        /// <summary>
        ///  constructor
        /// </summary>
        protected RegistryUtil() { }

        /// <summary>
        /// Obtain instance of RegistryUtil class
        /// </summary>
        /// <returns>
        /// RegistryUtilインタフェイスの実体
        /// </returns>
        public static IRegistryUtil GetInstace()
        {
            return registryUtil;
        }

        /// <summary>
        ///  Get string value by designating registry path and registry value
        /// </summary>
        /// <param name="key">Registry path</param>
        /// <param name="valueName">Registry value</param>
        /// <returns>
        /// Registry string value
        /// </returns>
        protected string ReadValueToString(string key, string valueName)
        {
            // Built up front so every log line below names both the key and the value involved.
            string parameter = "[Key]: " + key + " [Value]: " + valueName;
            RegistryKey registry_key = null;
            try
            {             
                // Opened read-only. A missing key gives null rather than an exception, and that
                // case is logged at INFO.
                registry_key = Registry.LocalMachine.OpenSubKey(key,false);
                if (registry_key == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Target registry path is not exist : " + parameter);
                    return null;
                }

                object ret_value = registry_key.GetValue(valueName);            


                // When the value is missing, GetValue returns null and ToString throws, so the
                // catch below also returns null. A DWORD such as 5 comes back as the text "5".
                return ret_value.ToString();
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, exc.Message + " Faiuler to read registry data : " + parameter);

                return null;
            }
            finally
            {
                // Runs on every path, including the early return and the catch, so the key handle
                // is always released.
                if (registry_key != null)
                {
                    registry_key.Dispose();
                }
            }
        }

        /// <summary>
        /// Get int registry value by designating registry path and registry value
        /// </summary>
        /// <param name="key">Registry path</param>
        /// <param name="valueName">Registry value</param>
        /// <returns>
        /// Registry int value
        /// </returns>
        protected int ReadValueToInt(string key, string valueName)
        {
            string parameter = " [Key]: " + key + " [Value]: " + valueName;
            RegistryKey registry_key = null;
            try
            {               
                // Same read-only open as ReadValueToString. A missing key is logged at INFO, while
                // other read failures are logged at DEBUG by the catch.
                registry_key = Registry.LocalMachine.OpenSubKey(key,false);
                if (registry_key == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Target registry path is not exist : " + parameter);
                    // Callers compare results against ESM_Sensor.UNKNOWN, so a stored value equal
                    // to it reads the same as a failed read.
                    return ESM_Sensor.UNKNOWN;
                }              

                // The unboxing cast succeeds only for a value stored as a 32-bit DWORD. A missing
                // value (null) or a string value throws, and the catch returns ESM_Sensor.UNKNOWN.
                return (int)registry_key.GetValue(valueName);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, exc.Message + " Target registry path is not exist : " + parameter);
                return ESM_Sensor.UNKNOWN;
            }
            finally
            {
                if (registry_key != null)
                {
                    registry_key.Dispose();
                }
            }
        }

        /// <summary>
        ///Search from registry and obtain the specified IoControlCode
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// IoControlCode
        /// </returns>
        public uint ObtainIoControlCode(int sensorID)
        {
            // IDs are padded to two digits, so ID 3 reads key Sensor03 while ID 12 reads Sensor12.
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            int ioCode = ReadValueToInt(registry_path, "IoControlCode");

            // A failed read maps to ESM_Sensor.UNKNOWN_IO_CONTROL_CODE, the same value
            // ConvertIntToUint returns when its conversion fails.
            if (ioCode == ESM_Sensor.UNKNOWN)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.DEBUG, "ReturnValue is null [Key]:" + registry_path + " [ValueName]:IoControlCode");
                return ESM_Sensor.UNKNOWN_IO_CONTROL_CODE;
            }

            // A negative DWORD becomes a large unsigned code instead of being rejected, so control
            // codes with the top bit set come through intact.
            return ConvertIntToUint(ioCode);
        }

        /// <summary>
        /// Search from registry and obtain the specified sensor name
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// Sensor name
        /// </returns>
        public string ObtainSensorName(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            // Returns null when the key or the Location value is missing; a DWORD Location comes
            // back as its decimal text.
            return registryUtil.ReadValueToString(registry_path, "Location");          
        }

        /// <summary>
        /// Get kind of temperature sensor by obtaining detail sensor type from system
        /// </summary>
        /// <param name="sensorID">sensorID</param>
        /// <returns>DetailSensorType</returns>
        public ESM_Sensor.DetailSensorType ObtainTemperatureSensorType(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            int peci_enable = ReadValueToInt(registry_path, "PECIEnable");

            // Only an exact DWORD 1 means PECI. Zero, any other number, a missing value or a
            // failed read all give NonPECI.
            if (peci_enable == 1)
            {
                return ESM_Sensor.DetailSensorType.PECI;
            }
            else
            {
                return ESM_Sensor.DetailSensorType.NonPECI;
            }
        }

        /// <summary>
        /// Set monitoring setting value to registry
        /// </summary>
        /// <param name="sensorID">sensorID</param>
        /// <param name="newSetting">newSetting
        /// True ON 
        /// False OFF</param>
        /// <returns>bool
        /// True Success
        /// False Failure</returns>
        public bool SetMonitoringSetting(int sensorID, bool newSetting)
        {
            // Orders concurrent monitoring writes; shutdown writes are not held back by this lock.
            lock (syncObjectForMonitoring)
            {
                try
                {
                    int senser_type = ObtainSensorType(sensorID);
                    // Only a DeviceType equal to int.MinValue blocks the write. Any other value,
                    // including a failed read that gives something else, lets the setting be
                    // stored.
                    if (senser_type == int.MinValue)
                    {
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "SensorID:" + sensorID + " cannot change monitoring setting status.");
                        return false;
                    }


                    // Per-sensor agent settings live under the SOFTWARE path with the same
                    // two-digit ID padding as the services path.
                    string resistry_path = "SOFTWARE\\CALTETIX\\ESMAgent\\WS\\Sensor" + sensorID.ToString().PadLeft(2, '0');
                    // Stored as DWORD 1 for true and 0 for false. If WriteValue fails, it
                    // rethrows, and the catch below returns false.
                    WriteValue(resistry_path, "Monitoring", Convert.ToInt32(newSetting));

                    return true;
                }
                catch (Exception e)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to monitoring setting update [SensorID]:" + sensorID);
                    return false;
                }
            }
        }

        /// <summary>
        /// Set shutdown setting value to registry
        /// </summary>
        /// <param name="sensorID">sensorID</param>
        /// <param name="newSetting">
        /// true ON
        /// false false OFF</param>
        /// <returns>bool</returns>
        public bool SetShutdownSetting(int sensorID, bool newSetting)
        {
            lock (syncObjectForShutdown)
            {
                try
                {
                    // An unreadable DeviceType comes back as ESM_Sensor.UNKNOWN and is handled
                    // like any type other than 1 or 2.
                    int senser_type = ObtainSensorType(sensorID);
                    string resistry_path = "SOFTWARE\\CALTETIX\\ESMAgent\\WS\\Sensor" + sensorID.ToString().PadLeft(2, '0');
                    //LANDiskLED と HDDLEDのセンサのみ更新可能
                    if ((senser_type != 2) &&
                        (senser_type != 1))
                    {
                        // Sensors that are not eligible still have Shutdown forced to 0, which
                        // ObtainShutdownSetting reads back as true. The call then reports false.
                        WriteValue(resistry_path, "Shutdown", Convert.ToInt32(false));
                        log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "SensorID:" + sensorID + " cannot change shutdown setting status.");
                        return false;
                    }
                    //設定を反転しレジストリに書き込む
                    WriteValue(resistry_path, "Shutdown", Convert.ToInt32(!newSetting));
                    // The stored value is the opposite of the flag: passing true stores 0, and
                    // false stores 1. ObtainShutdownSetting inverts it again, so it returns the
                    // flag passed here.
                    return true;
                }
                catch (Exception e)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + " Failure to shutdown setting update [SensorID]:" + sensorID);
                    return false;
                }
            }
        }

        /// <summary>
        /// get monitoring setting value to registry
        /// </summary>
        /// <param name="sensorID">sensorID</param>
        /// <returns> bool </returns>
        public bool ObtainMonitoringSetting(int sensorID)
        {
            try
            {
                string registry_path = "SOFTWARE\\CALTETIX\\ESMAgent\\WS\\Sensor" + sensorID.ToString().PadLeft(2, '0');
                // ReadValueToInt catches its own failures, so a missing value arrives as
                // ESM_Sensor.UNKNOWN. Convert.ToBoolean makes any nonzero number true; only a
                // stored 0 reads as monitoring off.
                int monitoring = ReadValueToInt(registry_path, "Monitoring");
                return Convert.ToBoolean(monitoring);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Failue to get monitoring setting [sensorID]:" + sensorID);
                // Monitoring is treated as on when the setting cannot be interpreted.
                return true;
            }
        }

        /// <summary>
        /// RegistorのOnOff設定を初期化する
        /// </summary>
        /// <param name="sensorID">センサID</param>
        /// <param name="sensorType">センサタイプ</param>
        public void InitRegistry(int sensorID, ESM_Sensor.SensorType sensorType)
        {
            string registry_path = "SOFTWARE\\CALTETIX\\ESMAgent\\WS\\Sensor" + sensorID.ToString().PadLeft(2, '0');
            // Runs only when the sensor's key under the agent path is absent, so settings already
            // stored are kept across restarts. CheckRegistryKey also returns false on an access
            // error, which causes initialization as well.
            if (!CheckRegistryKey(registry_path))
            {
                // Shutdown is set before monitoring. Either write creates the key, so later calls
                // for this sensor skip this block.
                InitShutdownSetting(sensorID, sensorType);
                InitMonitoringSetting(sensorID);
            }
        }

        /// <summary>
        /// Obtain threshold value of sensor
        /// </summary>
        /// <param name="sensorID"></param>
        /// <param name="detailSensorType"></param>
        /// <returns></returns>
        public TemperatureThreshold ObtainTemperatureThreshold(int sensorID, ESM_Sensor.DetailSensorType detailSensorType)
        {
            string registry_path;
            TemperatureThreshold tmpTemperatureThreshold = new TemperatureThreshold();

            // Threshold keys add the ID without padding, unlike the Sensor keys: ID 3 reads
            // TempHighMjC3, not TempHighMjC03.
            registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempHighMjC" + sensorID;
            tmpTemperatureThreshold.UpperCritical = ReadValueToInt(registry_path, "Threshold");

            registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempHighMjC" + sensorID;
            // Each field is read on its own. A missing value leaves ESM_Sensor.UNKNOWN in that
            // field instead of failing the whole call.
            tmpTemperatureThreshold.UpperCriticalRecover = ReadValueToInt(registry_path, "LowWater");

            registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempHighMnC" + sensorID;
            tmpTemperatureThreshold.UpperNonCritical = ReadValueToInt(registry_path, "Threshold");

            registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempHighMnC" + sensorID;
            tmpTemperatureThreshold.UpperNonCriticalRecover = ReadValueToInt(registry_path, "LowWater");

            // Lower limits are read only for PECI sensors. For NonPECI sensors they keep whatever
            // the TemperatureThreshold constructor sets.
            if (detailSensorType == ESM_Sensor.DetailSensorType.PECI)
            {
                registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempLowMjC" + sensorID;
                tmpTemperatureThreshold.LowerCritical = ReadValueToInt(registry_path, "Threshold");

                registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempLowMjC" + sensorID;
                // Lower limits recover at their HighWater value, just as the upper limits above
                // recover at LowWater.
                tmpTemperatureThreshold.LowerCriticalRecover = ReadValueToInt(registry_path, "HighWater");

                registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempLowMnC" + sensorID;
                tmpTemperatureThreshold.LowerNonCritical = ReadValueToInt(registry_path, "Threshold");

                registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\ESMAgent\\Threshold\\TempLowMnC" + sensorID;
                tmpTemperatureThreshold.LowerNonCriticalRecover = ReadValueToInt(registry_path, "HighWater");
            }

            return tmpTemperatureThreshold;
        }

        /// <summary>
        /// Search from registry and obtain the specified sensor type
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// Sensor type
        /// </returns>
        public int ObtainSensorType(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            // Returns the raw DeviceType DWORD, or ESM_Sensor.UNKNOWN when it cannot be read.
            // SetShutdownSetting allows only types 1 and 2 to change their shutdown switch.
            return ReadValueToInt(registry_path, "DeviceType");
        }

        /// <summary>
        /// Acquire sampling time from registry
        /// </summary>
        /// <param name="sensorType">sensor type</param>
        /// <returns>ushort sampling time
        /// default: 5s
        /// fan,voltageSensor = 1h >= time >=1s specified value,over 1h or below 1s 5s</returns>
        public ushort ObtainSamplingTime(ESM_Sensor.SensorType sensorType)
        {
            string registry_path = "SOFTWARE\\CALTETIX\\ESMAgent";
            string registry_key;
            int sampling_time;

            switch (sensorType)
            {
                // Temperature reads TempCycle. Every other type, including ones not listed, shares
                // SmiCycle.
                case ESM_Sensor.SensorType.Temperature:
                    registry_key = "TempCycle";
                    break;
                case ESM_Sensor.SensorType.LiquidLeak:
                case ESM_Sensor.SensorType.Fan:
                case ESM_Sensor.SensorType.Voltage:
                default:
                    registry_key = "SmiCycle";
                    break;
            }
            sampling_time = ReadValueToInt(registry_path, registry_key);

            // Accepts 1 to 3600 seconds. Values such as 0 or 7200, and a failed read whose
            // sentinel falls outside that range, return ESM_Sensor.DEFAULT_SAMPLING_TIME.
            if (sampling_time > 3600 || sampling_time < 1)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Default sampling time is set  " + sensorType.ToString()+ " sensor.");
                return ESM_Sensor.DEFAULT_SAMPLING_TIME;
            }

            // The range check above guarantees the value fits in a ushort, so the cast loses
            // nothing.
            return (ushort)sampling_time;
        }
 
        /// <summary>
        /// Search from registry and obtain the specified sensor offset
        /// </summary>
        /// <param name="sensorType">Sensor type</param>
        /// <returns>
        /// Sensor offset
        /// </returns>
        /// <exception cref="RegistryNotFoundException">
        /// Fail to obtain sensor offset due to exception to occur at the time of obtaining sensor offset
        /// </exception>
        public int ObtainSensorOffset(ESM_Sensor.SensorType sensorType)
        {
            string registry_value = null;

            // Each sensor type has its own offset value under the shared Sensors key. Any other
            // type throws before the registry is read.
            switch (sensorType)
            {
                case ESM_Sensor.SensorType.Temperature:
                    registry_value = "TempOffset";
                    break;

                case ESM_Sensor.SensorType.Fan:
                    registry_value = "FanOffset";
                    break;

                case ESM_Sensor.SensorType.Voltage:
                    registry_value = "VoltOffset";
                    break;

                case ESM_Sensor.SensorType.LiquidLeak:
                    registry_value = "WaterOffset";
                    break;

                default:
                    throw new RegistryNotFoundException();
            }

            // Read from the shared Sensors key, not from a per-sensor key, so one offset applies
            // to every sensor of that type.
            int offset = registryUtil.ReadValueToInt("SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors", registry_value);
            
            // A failed read surfaces as RegistryNotFoundException, so callers must catch the
            // exception instead of testing a returned sentinel.
            if (offset == ESM_Sensor.UNKNOWN)
            {
                throw new RegistryNotFoundException();
            }

            return offset;
        }
        
        /// <summary>
        /// Search from registry and obtain the specified sensor number of sensors
        /// </summary>
        /// <param name="sensorType">Sensor type</param>
        /// <returns>
        /// Sensor number of sensors
        /// </returns>
        /// <exception cref="RegistryNotFoundException">
        /// Fail to obtain sensor number of sensors due to exception to occur at the time of obtaining sensor number of sensors
        /// </exception>
        public int ObtainSensorNumber(ESM_Sensor.SensorType sensorType)
        {
            string registry_value = null;
            
            switch (sensorType)
            {
                case ESM_Sensor.SensorType.Temperature:
                    registry_value = "NumberOfTemp";
                    break;

                case ESM_Sensor.SensorType.Fan:
                    registry_value = "NumberOfFan";
                    break;

                case ESM_Sensor.SensorType.Voltage:
                    registry_value = "NumberOfVolt";
                    break;

                case ESM_Sensor.SensorType.LiquidLeak:
                    registry_value = "NumberOfWater";
                    break;

                default:
                    throw new RegistryNotFoundException();
            }
            // Read from the shared Sensors key, with the same missing-value handling as
            // ObtainSensorOffset.
            int numberOfSensor = registryUtil.ReadValueToInt("SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors", registry_value);
            
            if (numberOfSensor == ESM_Sensor.UNKNOWN)
            {
                throw new RegistryNotFoundException();
            }

            return numberOfSensor;
        }
        
        /// <summary>
        /// Search from registry and obtain the specified shutdown setting
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// true ON / false OFF
        /// </returns>
        public bool ObtainShutdownSetting(int sensorID)
        {
            try
            {
                string registry_path = "SOFTWARE\\CALTETIX\\ESMAgent\\WS\\Sensor" + sensorID.ToString().PadLeft(2, '0');
                // The stored value is inverted: 0 gives true and any nonzero value gives false. A
                // missing value arrives as ESM_Sensor.UNKNOWN and is inverted the same way.
                int shutdown = ReadValueToInt(registry_path, "Shutdown");
                //return機能をtrueで返却する場合
                return !Convert.ToBoolean(shutdown);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Failue to get shutdown setting [sensorID]:" + sensorID);
                // Reports the shutdown setting as true when the setting cannot be interpreted.
                return true;
            }
        }
        
        /// <summary>
        /// Search from registry and obtain the specified tuning
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// Tuning
        /// </returns>
        public int ObtainTuningValue(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            int tuning = ReadValueToInt(registry_path, "Tuning");

            // A missing Tuning value is returned as 0, the same result as a stored 0.
            if (tuning == ESM_Sensor.UNKNOWN)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Failure to get Tuning value");
                return 0;
            }

            return tuning;
        }
        
        /// <summary>
        /// Search from registry and obtain the specified Addition
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// Addition
        /// </returns>
        public double ObtainAdditionValue(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            try
            {
                // Read as a string so fractional values such as "0.5" can be stored. A DWORD value
                // also works, since ReadValueToString returns its decimal text.
                string addition = ReadValueToString(registry_path, "Addition");         
                if(addition == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Failure to get Addition");
                    return 0;
                }
                // double.Parse follows the current culture, so the decimal separator in the stored
                // text must match it. Text that fails to parse lands in the catch and returns 0.
                return double.Parse(addition);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, exc.Message + " Failure to get Addition");
                return 0;
            }
        }

        /// <summary>
        /// Search from registry and obtain the specified Multiplication
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// Multiplication
        /// </returns>
        public double ObtainMultiplicationValue(int sensorID)
        {
            try
            {
                string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');
                string multiplication = ReadValueToString(registry_path, "Multiplication");       

                if (multiplication == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Failure to get Multiplication");
                    return 0;
                }
                // Same rules as ObtainAdditionValue: missing or unparsable text gives 0, so the
                // caller gets a zero multiplier.
                return double.Parse(multiplication);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, exc.Message + " Failure to get Multiplication");
                return 0;
            }
        }
        
        /// <summary>
        /// Search from registry and obtain the specified nominalLevel
        /// </summary>
        /// <param name="sensorID">Sensor ID</param>
        /// <returns>
        /// nominalLevel
        /// </returns>
        public int ObtainNominalLevel(int sensorID)
        {
            string registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

            try
            {
                string value_nominallevel = ReadValueToString(registry_path,"NominalLevel");             
                if (value_nominallevel == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Failure to get Nominal Level");
                    return 0;
                }

                // int.Parse rejects text such as "1.5", which lands in the catch and returns 0.
                return int.Parse(value_nominallevel);
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, exc.Message + " Failure to get Nominal Level");
                return 0;
            }
        }
        
        /// <summary>
        /// Search from registry and obtain the WaitTime
        /// </summary>
        /// <returns>
        /// WaitTime
        /// </returns>
        public int ObtainWaitTime()
        {
            // A single value under the shared Sensors key, not a per-sensor setting.
            int wait_time = registryUtil.ReadValueToInt("SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors", "SleepTime");

            if (wait_time == ESM_Sensor.UNKNOWN)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "Failure to get wait time");
                return ESM_Sensor.DEFAULT_WAIT_TIME;
            }

            // Only values from 1 up to one less than ESM_Sensor.UPPER_WAIT_TIME are kept. Zero,
            // negative values and anything at or above the upper limit return the default.
            if (wait_time >= ESM_Sensor.UPPER_WAIT_TIME || wait_time <= 0)
            {
                return ESM_Sensor.DEFAULT_WAIT_TIME;
            }
            return wait_time;
        }
        
        /// <summary>
        /// Set the new sampling time up to registry
        /// </summary>
        /// <param name="newInterval">Sampling time</param>
        /// <param name="sensorType">Sensor type</param>
        /// <returns>
        /// Result of execution
        /// </returns>
        public bool SetInterval(ushort newInterval,ESM_Sensor.SensorType sensorType)
        {
            string value_name, registry_path;
            // Uses the same 1 to 3600 second range that ObtainSamplingTime accepts, so a stored
            // value reads back unchanged. newInterval is unsigned, so the <= 0 test catches only
            // 0.
            if (newInterval > 3600 || newInterval <= 0)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Invalid sampling time is designated. [Target]:" + sensorType + " [Value]:" + newInterval + "sec");
                return false; 
            }
            // The value name must match ObtainSamplingTime. Any non-temperature type writes
            // SmiCycle, so one call changes the interval for fan, voltage and liquid leak sensors
            // together.
            switch (sensorType)
            {
                case ESM_Sensor.SensorType.Temperature:
                    value_name = "TempCycle";
                    break;
                
                case ESM_Sensor.SensorType.Fan:
                case ESM_Sensor.SensorType.Voltage:
                case ESM_Sensor.SensorType.LiquidLeak:
                default:
                    value_name = "SmiCycle";
                    break;
            }
            
            try
            {
                registry_path = "SOFTWARE\\CALTETIX\\ESMAgent";
                // Cast to int because RegistryKey.SetValue stores an Int32 as a DWORD, which
                // ReadValueToInt can unbox. A boxed ushort would be stored as a string instead.
                registryUtil.WriteValue(registry_path, value_name, (int)newInterval );

                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "Success to update sampling time. [Target]:" + sensorType + " [Value]:" + newInterval + "sec");
                return true;
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Failure to update sampling time. [Target]:" + sensorType);
                return false;
            }
        }

        /// <summary>
        ///  Designate registry path and registry value, write value in designated value
        /// </summary>
        /// <param name="key">Registry path</param>
        /// <param name="valueName">Registry value</param>
        /// <param name="value">Writing value</param>
        private void WriteValue(string key, string valueName, object value)
        {
            RegistryKey registry_key = null;
            try
            {
                // A null key or value is logged, and the method returns without writing or
                // throwing.
                if (key == null || value == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, "Failure to write registry value due to argument is null");
                    return;
                }

                // A null name is only logged. SetValue then writes the key's unnamed default
                // value.
                if (valueName == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.TRACE, "The write registry value name is NULL");
                }

                // CreateSubKey opens the key for writing and creates any missing levels of the
                // path.
                registry_key = Registry.LocalMachine.CreateSubKey(key);
                registry_key.SetValue(valueName, value);
            }
            catch (Exception e)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, e.Message + "");
                // Rethrown after logging so the callers' catch blocks can report failure.
                throw e;
            }
            finally
            {
                if (registry_key != null)
                {
                    registry_key.Dispose();
                }
            }
        }

        /// <summary>
        /// When having designated registry key, confirm the value of the key
        /// </summary>
        /// <param name="registryPath">Registry path</param>
        /// <returns>True nul /False
        /// exists</returns>
        private bool CheckRegistryKey(string registryPath)
        {
            RegistryKey registry_key = null;
            try
            {
                // True means the key exists. A missing key and an access error both give false.
                registry_key = Registry.LocalMachine.OpenSubKey(registryPath,false);
                if (registry_key != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Registry access error [Key]:" + registryPath);
                return false;
            }
            finally
            {
                if (registry_key != null)
                {
                    registry_key.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Confirm whether the specified registry key and value are not null
        /// </summary>
        /// <param name="key">registry key</param>
        /// <param name="value">registry value</param>
        /// <returns>True There is the specified key and value
        /// False Thare is not the specified key and value</returns>
        private bool CheckRegistryValue(string key, string value)
        {
            string parameter = " [Key]: " + key + " [Value]: " + value;
            RegistryKey registry_key = null;
            try
            {
                
                registry_key = Registry.LocalMachine.OpenSubKey(key,false);                
                // When the key is missing, OpenSubKey returns null and this call throws. The catch
                // logs that and returns false, the same result as a missing value.
                object ret_value = registry_key.GetValue(value);
                if (ret_value == null)
                {
                    log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, "The registry is nothing" + parameter);
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.INFO, exc.Message + " The registry is nothing" + parameter);
                return false;
            }          
            finally
            {
                if (registry_key != null)
                {
                    registry_key.Dispose();
                }
            }
        }
        

        /// <summary>
        ///  Convert specified value into unsigned int value
        /// </summary>
        /// <param name="convertNumber">Convert value</param>
        /// <returns>Conversion result
        /// When conversion is successful; unsigned int value
        /// When conversion fail; uint. Max</returns>
        private uint ConvertIntToUint(int convertNumber)
        {
            try
            {
                // Converting to hex text and back reinterprets the bits without a range check. For
                // example, -2 becomes "fffffffe" and then 4294967294, while positive values pass
                // through unchanged.
                string ioCode = System.Convert.ToString(convertNumber, 16);

                return Convert.ToUInt32(ioCode, 16);
            }
            catch (Exception)
            {
                return ESM_Sensor.UNKNOWN_IO_CONTROL_CODE;
            }
        }

        /// <summary>
        /// 指定したセンサの監視ON/OFF設定を初期化する
        /// </summary>
        /// <param name="sensorID">センサID</param>
        private void InitMonitoringSetting(int sensorID)
        {
            try
            {
                // New sensors start with monitoring on. SetMonitoringSetting catches its own
                // errors and returns false, and that result is ignored here.
                SetMonitoringSetting(sensorID, true);
            }
            catch (Exception exc)
            {   
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Failue to init of monitoring setting registry [SensorID]:" + sensorID);
            }
        }

        /// <summary>
        /// 指定したセンサのシャットダウン設定を初期化する
        /// </summary>
        /// <param name="sensorID">センサID</param>
        /// <param name="sensorType">センサタイプ</param>
        private void InitShutdownSetting(int sensorID, ESM_Sensor.SensorType sensorType)
        {
            try
            {
                // The starting shutdown value comes from the hardware-side services key, not from
                // the agent key that SetShutdownSetting writes.
                string sensor_registry_path = "SYSTEM\\CurrentControlSet\\services\\NECRAS\\Sensors\\Sensor" + sensorID.ToString().PadLeft(2, '0');

                int shudown = ReadValueToInt(sensor_registry_path, "Shutdown");

                if (shudown == ESM_Sensor.UNKNOWN)
                {
                    // With no value in the services key, fan sensors are set with false and other
                    // types with true. Either way, sensors whose DeviceType is not 1 or 2 end with
                    // Shutdown 0.
                    if (sensorType == ESM_Sensor.SensorType.Fan)
                    {
                        SetShutdownSetting(sensorID, false);
                    }
                    // 温度センサ,LANハードディスクLED,ハードディスクLED 設定OFF
                    else
                    {
                        SetShutdownSetting(sensorID, true);
                    }
                }
                else
                {
                    // シャットダウン設定取得
                    //有効時にtrueを返却する場合
                    bool tmp_shutdown = !Convert.ToBoolean(shudown);

                    // Fan sensors are always set with false. Other types pass the inverted
                    // services value: services 0 gives true, which is stored as 0, and services 1
                    // gives false, stored as 1. Eligible sensors therefore keep the raw services
                    // value.
                    if (sensorType == ESM_Sensor.SensorType.Fan)
                    {
                        SetShutdownSetting(sensorID, false);
                    }
                    else
                    {
                        SetShutdownSetting(sensorID, tmp_shutdown);
                    }
                }
            }
            catch (Exception exc)
            {
                log.OutputLog((uint)ESM_SensorConfig.LogLevel.ERROR, exc.Message + " Failue to init of shutdown setting registry [SensorID]:" + sensorID);
            }
        }
    }
}
