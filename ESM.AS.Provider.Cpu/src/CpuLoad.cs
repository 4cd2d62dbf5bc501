/*
 * Keeps running load averages for one CPU row, one LoadCalculator per LoadType, and feeds it a new
 * percent set on each Update. The sample rate is static and shared by every instance, so the
 * averaging windows the indexer asks for are counted in the same number of samples per minute for
 * all CPUs.
 */
using System;
using System.Linq;

using ESM.AS.Common.TraceLog;
using ESM.AS.Common.Alert;

using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Cpu
{
    internal class CpuLoad
    {
        private LoadCalculator[] loadLog;
        private static int logPerMinute;

        internal static readonly int loadTypeMax = Enum.GetNames(typeof(LoadType)).Length;

        /// <summary>
        /// Integer division: with a 5-second interval and 60 seconds per minute this gives 12
        /// samples; an interval of 7 truncates 8.57 to 8, and 0 throws DivideByZeroException.
        /// </summary>
        internal static int UpdateRate
        {
            set
            {
                logPerMinute = Time.SecondsPerMinute / value;
            }
        }

        internal CpuLoad(uint index)
        {

            loadLog = new LoadCalculator[loadTypeMax];
            for (int type = 0; type < loadTypeMax; type++)
            {
                loadLog[type] = new LoadCalculator();
            }
            // Resets the shared rate to one sample per minute for every instance; CpuMonitor
            // applies the real interval after building its loads.
            UpdateRate = Time.SecondsPerMinute;
        }

        /// <summary>
        /// _load is indexed by LoadType and needs at least loadTypeMax entries, as each row of
        /// CpuPerfCount.Percent has.
        /// </summary>
        internal void Update(sbyte[] _load)
        {
            for (int type = 0; type < loadTypeMax; type++)
            {
                loadLog[type].UpdateLoad(_load[type], logPerMinute);
            }
        }

        internal long this[LoadTarget t]
        {
            get
            {
                switch (t)
                {
                    // An unknown target falls through to the one-minute total. Privileged and User
                    // always give their one-minute average; the longer windows are read only for
                    // the total.
                    default:
                    case LoadTarget.OneMinute:
                        {
                            return loadLog[(int)LoadType.Total].logSeconds.Average(logPerMinute);
                        }
                    case LoadTarget.FiveMinutes:
                        {
                            return loadLog[(int)LoadType.Total].logMinutes.Average(5);
                        }
                    case LoadTarget.ThirtyMinutes:
                        {
                            return loadLog[(int)LoadType.Total].logMinutes.Average(30);
                        }
                    case LoadTarget.OneHour:
                        {
                            return loadLog[(int)LoadType.Total].logMinutes.Average(Time.MinutesPerHour);
                        }
                    case LoadTarget.OneDay:
                        {
                            return loadLog[(int)LoadType.Total].logHours.Average(Time.HoursPerDay);
                        }
                    case LoadTarget.OneWeek:
                        {
                            return loadLog[(int)LoadType.Total].logDays.Average(Time.DaysPerWeek);
                        }
                    case LoadTarget.Privileged:
                        {
                            return loadLog[(int)LoadType.Privileged].logSeconds.Average(logPerMinute);
                        }
                    case LoadTarget.User:
                        {
                            return loadLog[(int)LoadType.User].logSeconds.Average(logPerMinute);
                        }
                }
            }
        }

        internal void Reset()
        {
            for (int type = 0; type < loadTypeMax; type++)
            {
                loadLog[type].Reset();
            }
        }
    }
}
