using System;
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// The load state of one processor slot.
    /// </summary>
    internal class CpuStatus
    {
        /// <summary>Decides the state from each load.</summary>
        private StateMachine stateMachine = new StateMachine();

        /// <summary>The processor slot, 0 for the total.</summary>
        private readonly uint index;

        /// <summary>The load of the previous update, reported with an alert.</summary>
        private long previousLoad;

        /// <summary>
        /// The current state.
        /// </summary>
        internal DeviceStatus Status
        {
            get { return stateMachine.Status; }
        }

        /// <summary>
        /// Initializes the state of a processor slot.
        /// </summary>
        /// <param name="index">The processor slot, 0 for the total.</param>
        internal CpuStatus(uint index)
        {
            this.index = index;
        }

        /// <summary>
        /// Decides the state from a new load and alerts on a change.
        /// </summary>
        /// <param name="load">The load in percent.</param>
        /// <param name="upper">The thresholds in percent.</param>
        /// <param name="mode">How the alert is written.</param>
        internal void UpdateAndAlert(long load, MonitorThreshold upper, AlertMode mode)
        {
            CpuTraceLog.MethodStart();

            // The four thresholds are copied under a lock on the shared object, in the order
            // Fatal, FatalRecover, Warning, WarningRecover.
            long[] thresholds;
            lock (upper)
            {
                thresholds = new long[] { upper.Fatal, upper.FatalRecover, upper.Warning, upper.WarningRecover };
            }

            // A Fatal threshold of -1 means the thresholds are not set: nothing is decided.
            if (thresholds[0] == -1)
            {
                return;
            }

            DeviceStatus status;
            Alert alert;
            stateMachine.DecideNext(load, thresholds, out status, out alert);
            if (alert != Alert.None)
            {
                CpuTraceLog.OutputLog(TraceLog.Trace, "index:{0} load:{1} alert:{2}", index, load, alert);
                CpuAlert.SendLoadAlert(alert, mode, index, previousLoad, load, thresholds);
            }
            previousLoad = load;

            CpuTraceLog.MethodEnd();
        }
    }
}
