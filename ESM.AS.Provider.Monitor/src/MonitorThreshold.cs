using System;

namespace ESM.AS.Provider.Monitor
{
    /// <summary>
    /// One set of upper thresholds. The order of the four values is Fatal, FatalRecover,
    /// Warning, WarningRecover, each lower than the one before. A Fatal of -1 means not set.
    /// </summary>
    public class MonitorThreshold
    {
        /// <summary>Over this value the device is fatal.</summary>
        public long Fatal { get; internal set; }

        /// <summary>A fatal device recovers below this value.</summary>
        public long FatalRecover { get; internal set; }

        /// <summary>Over this value the device is in warning.</summary>
        public long Warning { get; internal set; }

        /// <summary>A device in warning recovers below this value.</summary>
        public long WarningRecover { get; internal set; }

        internal MonitorThreshold(long fatal, long fatalRecover, long warning, long warningRecover)
        {
            Set(fatal, fatalRecover, warning, warningRecover);
        }

        internal void Set(long fatal, long fatalRecover, long warning, long warningRecover)
        {
            Fatal = fatal;
            FatalRecover = fatalRecover;
            Warning = warning;
            WarningRecover = warningRecover;
        }
    }

    /// <summary>
    /// The thresholds of one device. The values in use are kept in the registry beside the
    /// device's flags.
    /// </summary>
    public class MonitorThresholdSet
    {
        private static readonly string[] names = { "Fatal", "FatalRecover", "Warning", "WarningRecover" };

        private readonly string key;
        private readonly MonitorThreshold upper = new MonitorThreshold(-1, -1, -1, -1);

        internal MonitorThresholdSet(string key)
        {
            this.key = key;
        }

        /// <summary>
        /// The thresholds in use, -1 each when not set. It is the same object every time,
        /// refreshed from the registry in place, so callers can lock it.
        /// </summary>
        /// <exception cref="RegistryAccessException">The registry could not be accessed.</exception>
        public MonitorThreshold Upper
        {
            get
            {
                lock (upper)
                {
                    long[] values = new long[names.Length];
                    for (int i = 0; i < names.Length; i++)
                    {
                        values[i] = MonitorRegistry.Read(key, names[i], -1);
                    }
                    upper.Set(values[0], values[1], values[2], values[3]);
                }
                return upper;
            }
        }

        /// <summary>
        /// The default thresholds, in percent of the device's capacity.
        /// </summary>
        public MonitorThreshold UpperDefault
        {
            get { return new MonitorThreshold(95, 90, 85, 80); }
        }

        /// <summary>
        /// Stores new thresholds and puts them in force.
        /// </summary>
        /// <param name="upper">Fatal, FatalRecover, Warning and WarningRecover.</param>
        /// <returns>0 on success, -1 when they could not be stored.</returns>
        public int SetThreshold(long[] upper)
        {
            lock (this.upper)
            {
                try
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        MonitorRegistry.Write(key, names[i], upper[i]);
                    }
                }
                catch (RegistryAccessException)
                {
                    return -1;
                }
                this.upper.Set(upper[0], upper[1], upper[2], upper[3]);
            }
            return 0;
        }
    }
}
