/*
 * Holds fixed time-unit conversion factors, each relating one unit to the next larger one.
 */
namespace ESM.AS.Provider.Cpu
{
    static class Time
    {
        internal const int SecondsPerMinute = 60;
        internal const int MinutesPerHour = 60;
        internal const int HoursPerDay = 24;
        internal const int DaysPerWeek = 7;
    }
}
