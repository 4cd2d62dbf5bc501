using System;

namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// Keeps the samples of one counter and their averages per minute, hour and day, so that
    /// averages over the last minute up to the last week can be taken.
    /// </summary>
    internal class LoadCalculator
    {
        /// <summary>The samples of the last minute (at most one per second).</summary>
        internal readonly LoadLog logSeconds = new LoadLog(Time.SecondsPerMinute);
        /// <summary>The averages of the last 60 minutes.</summary>
        internal readonly LoadLog logMinutes = new LoadLog(Time.MinutesPerHour);
        /// <summary>The averages of the last 24 hours.</summary>
        internal readonly LoadLog logHours = new LoadLog(Time.HoursPerDay);
        /// <summary>The averages of the last 7 days.</summary>
        internal readonly LoadLog logDays = new LoadLog(Time.DaysPerWeek);

        private int samples;
        private int minutes;
        private int hours;

        /// <summary>
        /// Adds a sample. A failed reading (-1) is skipped.
        /// </summary>
        /// <param name="load">The sample in percent.</param>
        /// <param name="samplesPerMinute">How many samples make one minute.</param>
        internal void UpdateLoad(sbyte load, int samplesPerMinute)
        {
            if (load < 0)
            {
                return;
            }
            logSeconds.Add(load);
            // Each full minute of samples adds a minute average, each 60 minutes an hour
            // average and each 24 hours a day average.
            if (++samples < samplesPerMinute)
            {
                return;
            }
            samples = 0;
            logMinutes.Add(logSeconds.Average(samplesPerMinute));
            if (++minutes < Time.MinutesPerHour)
            {
                return;
            }
            minutes = 0;
            logHours.Add(logMinutes.Average(Time.MinutesPerHour));
            if (++hours < Time.HoursPerDay)
            {
                return;
            }
            hours = 0;
            logDays.Add(logHours.Average(Time.HoursPerDay));
        }

        /// <summary>
        /// Drops every sample and average.
        /// </summary>
        internal void Reset()
        {
            samples = minutes = hours = 0;
            logSeconds.Reset();
            logMinutes.Reset();
            logHours.Reset();
            logDays.Reset();
        }
    }

    /// <summary>
    /// The latest values of a load, up to a fixed count; older values are overwritten.
    /// </summary>
    internal class LoadLog
    {
        private readonly long[] values;
        private int count;
        private int next;

        internal LoadLog(int capacity)
        {
            values = new long[capacity];
        }

        internal void Add(long value)
        {
            values[next] = value;
            next = (next + 1) % values.Length;
            count = Math.Min(count + 1, values.Length);
        }

        /// <summary>
        /// The average of the last n values, or of all when fewer are kept; 0 when none.
        /// </summary>
        internal long Average(int n)
        {
            n = Math.Min(n, count);
            if (n <= 0)
            {
                return 0;
            }
            long sum = 0;
            for (int i = 1; i <= n; i++)
            {
                sum += values[(next - i + values.Length) % values.Length];
            }
            return sum / n;
        }

        internal void Reset()
        {
            count = 0;
            next = 0;
        }
    }
}
