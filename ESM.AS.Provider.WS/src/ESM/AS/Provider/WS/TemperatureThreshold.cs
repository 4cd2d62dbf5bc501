namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// The thresholds of one temperature sensor in degrees C, as RegistryUtil reads them. A value
    /// the registry does not hold is ESM_Sensor.UNKNOWN; one it is not asked for stays 0.
    /// </summary>
    public class TemperatureThreshold
    {
        public int UpperCritical { get; set; }
        public int UpperCriticalRecover { get; set; }
        public int UpperNonCritical { get; set; }
        public int UpperNonCriticalRecover { get; set; }
        public int LowerCritical { get; set; }
        public int LowerCriticalRecover { get; set; }
        public int LowerNonCritical { get; set; }
        public int LowerNonCriticalRecover { get; set; }
    }
}
