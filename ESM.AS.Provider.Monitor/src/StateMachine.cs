using System;

namespace ESM.AS.Provider.Monitor
{
    /// <summary>
    /// The state of a monitored device.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>Not decided yet.</summary>
        Unknown = 0,
        /// <summary>Under the thresholds.</summary>
        Normal = 1,
        /// <summary>Over the warning threshold.</summary>
        WarningOver = 2,
        /// <summary>Over the fatal threshold.</summary>
        FatalOver = 3,
    }

    /// <summary>
    /// The alert that a change of state raises.
    /// </summary>
    public enum Alert
    {
        /// <summary>No change.</summary>
        None = 0,
        /// <summary>The fatal threshold was exceeded.</summary>
        Fatal = 1,
        /// <summary>Same as <see cref="Fatal"/>.</summary>
        Error = Fatal,
        /// <summary>A fatal device fell below the fatal recover threshold, still in warning.</summary>
        FatalRecover = 2,
        /// <summary>Same as <see cref="FatalRecover"/>.</summary>
        ErrorRecovered = FatalRecover,
        /// <summary>The warning threshold was exceeded.</summary>
        Warning = 3,
        /// <summary>The device went back to normal.</summary>
        WarningRecover = 4,
    }

    /// <summary>
    /// Decides the state of a device from each new value, with the recover thresholds as
    /// hysteresis: a device leaves FatalOver only below FatalRecover and WarningOver only
    /// below WarningRecover.
    /// </summary>
    public class StateMachine
    {
        private DeviceStatus status = DeviceStatus.Unknown;

        /// <summary>
        /// The current state.
        /// </summary>
        public DeviceStatus Status
        {
            get { return status; }
        }

        /// <summary>
        /// Moves to the state of a new value.
        /// </summary>
        /// <param name="now">The new value.</param>
        /// <param name="threshold">Fatal, FatalRecover, Warning and WarningRecover.</param>
        /// <param name="next">The new state.</param>
        /// <param name="alert">The alert of the change, None when the state stays.</param>
        public void DecideNext(long now, long[] threshold, out DeviceStatus next, out Alert alert)
        {
            if (now > threshold[0] || (status == DeviceStatus.FatalOver && now >= threshold[1]))
            {
                next = DeviceStatus.FatalOver;
            }
            else if (now > threshold[2] || (status >= DeviceStatus.WarningOver && now >= threshold[3]))
            {
                next = DeviceStatus.WarningOver;
            }
            else
            {
                next = DeviceStatus.Normal;
            }

            alert = Alert.None;
            if (next != status)
            {
                if (next == DeviceStatus.FatalOver)
                {
                    alert = Alert.Fatal;
                }
                else if (next == DeviceStatus.WarningOver)
                {
                    alert = (status == DeviceStatus.FatalOver) ? Alert.FatalRecover : Alert.Warning;
                }
                else if (status != DeviceStatus.Unknown)
                {
                    alert = Alert.WarningRecover;
                }
            }
            status = next;
        }
    }
}
