namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// Which load is compared with the thresholds. The value is the MonitorTarget setting.
    /// </summary>
    internal enum LoadTarget
    {
        OneMinute = 0,
        FiveMinutes = 1,
        ThirtyMinutes = 2,
        OneHour = 3,
        OneDay = 4,
        OneWeek = 5,
        Privileged = 6,
        User = 7,
    }

    /// <summary>
    /// The counters read for each processor; the value indexes the sample arrays.
    /// </summary>
    internal enum LoadType
    {
        Total = 0,
        Privileged = 1,
        User = 2,
    }
}
