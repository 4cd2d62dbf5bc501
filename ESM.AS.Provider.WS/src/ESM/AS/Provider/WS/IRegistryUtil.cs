namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Reads and writes the sensor settings in the registry. RegistryUtil.GetInstace returns the
    /// implementation; the sensor classes' test constructors take another.
    /// </summary>
    public interface IRegistryUtil
    {
        bool ObtainMonitoringSetting(int sensorID);
        int ObtainTuningValue(int sensorID);
        /// <summary>
        /// In RegistryUtil, this and ObtainSensorOffset throw RegistryNotFoundException when the
        /// value is missing. The other getters return a fallback value instead.
        /// </summary>
        int ObtainSensorNumber(ESM_Sensor.SensorType sensorType);
        int ObtainSensorOffset(ESM_Sensor.SensorType sensorType);
        int ObtainWaitTime();
        string ObtainSensorName(int sensorID);
        uint ObtainIoControlCode(int sensorID);
        void InitRegistry(int sensorID, ESM_Sensor.SensorType sensorType);
        /// <summary>
        /// True means shutdown on. RegistryUtil stores this switch inverted, so 0 in the registry
        /// reads as true.
        /// </summary>
        bool ObtainShutdownSetting(int sensorID);
        ESM_Sensor.DetailSensorType ObtainTemperatureSensorType(int sensorID);
        TemperatureThreshold ObtainTemperatureThreshold(int sensorID, ESM_Sensor.DetailSensorType detailSensorType);
        double ObtainAdditionValue(int sensorID);
        double ObtainMultiplicationValue(int sensorID);
        int ObtainNominalLevel(int sensorID);
        bool SetMonitoringSetting(int sensorID, bool newSetting);
        bool SetShutdownSetting(int sensorID, bool newSetting);
        bool SetInterval(ushort newInterval, ESM_Sensor.SensorType sensorType);
        ushort ObtainSamplingTime(ESM_Sensor.SensorType sensorType);
    }
}
