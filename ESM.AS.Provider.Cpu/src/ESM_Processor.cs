using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Threading;
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// The load of one processor slot as a WMI class. Index 0 is the total of all processors,
    /// index n the n-th processor counter.
    /// </summary>
    [ManagementEntity]
    public class ESM_Processor : GeneralInformation.ESM_Device
    {
        /// <summary>One instance per counter slot, each with its monitor.</summary>
        private static ESM_Processor[] processors;

        /// <summary>The monitor of the slot.</summary>
        internal CpuMonitor cpuMonitor;

        /// <summary>
        /// Opens the counters and creates every monitor once per process, before any thread can
        /// start, and starts prefetching the general information.
        /// </summary>
        static ESM_Processor()
        {
            CpuTraceLog.MethodStart();
            int[] cores;
            if (CpuPerfCount.IsSupportNuma() && CpuPerfCount.GetNumaCpuCores(out cores))
            {
                CpuPerfCount.InitWithRetry(cores);
            }
            else
            {
                CpuPerfCount.InitWithRetry();
            }

            processors = new ESM_Processor[CpuPerfCount.Percent.Length];
            for (uint i = 0; i < processors.Length; i++)
            {
                processors[i] = new ESM_Processor(i);
            }
            Thread thread = new Thread(CpuMonitor.prefetchWmiGinfo);
            thread.Start();
            CpuTraceLog.MethodEnd();
        }

        private ESM_Processor(uint index)
        {
            Index = index;
            cpuMonitor = new CpuMonitor(index);
        }

        /// <summary>
        /// Returns the instance of a slot, with a fresh sample when no monitor thread samples.
        /// </summary>
        /// <param name="Index">The slot, 0 for the total.</param>
        /// <returns>The instance, or null when there is no such slot.</returns>
        [ManagementBind]
        public static ESM_Processor Bind(uint Index)
        {
            CpuTraceLog.MethodStart();
            if (Index >= processors.Length)
            {
                CpuTraceLog.OutputLog(TraceLog.Warning, "No processor slot {0}", Index);
                return null;
            }
            CpuMonitor.CorrectMonitorThread();
            if (!CpuMonitor.MonitorThreadRunning)
            {
                CpuPerfCount.UpdatePercent(Index);
            }
            CpuTraceLog.MethodEnd();
            return processors[Index];
        }

        /// <summary>
        /// Returns the instances of every slot.
        /// </summary>
        [ManagementEnumerator]
        public static IEnumerable<ESM_Processor> EnumerateProcessors()
        {
            for (uint i = 0; i < processors.Length; i++)
            {
                yield return Bind(i);
            }
        }

#region Setting Method
        /// <summary>
        /// Acquires whether the slot is monitored and whether alerts are reported everywhere.
        /// </summary>
        /// <param name="monitor">1 when monitored, 0 when not, -1 on failure.</param>
        /// <param name="report">1 when reported everywhere, 0 when not, -1 on failure.</param>
        /// <returns>0 on success, uint.MaxValue on failure.</returns>
        [ManagementTask]
        public UInt32 GetFlags(out Int16 monitor, out Int16 report)
        {
            CpuTraceLog.MethodStart();
            try
            {
                monitor = cpuMonitor.MonitorSetting.MonitorFlag;
                report = cpuMonitor.MonitorSetting.ReportFlag;
            }
            catch (RegistryAccessException e)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                monitor = -1;
                report = -1;
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Sets whether the slot is monitored and whether alerts are reported everywhere.
        /// Turning monitoring off returns the status to its default.
        /// </summary>
        /// <param name="monitor">1 to monitor, 0 not to; other values are refused.</param>
        /// <param name="report">1 to report everywhere, 0 to the event log only; other values are refused.</param>
        /// <returns>0 on success, uint.MaxValue on invalid arguments or failure.</returns>
        [ManagementTask]
        public UInt32 SetFlags(Int16 monitor, Int16 report)
        {
            CpuTraceLog.MethodStart();
            if ((monitor != 0 && monitor != 1) || (report != 0 && report != 1))
            {
                CpuTraceLog.OutputLog(TraceLog.Warning, "Argument is Invalid. monitorFlag:{0} reportFlag:{1}", monitor, report);
                return uint.MaxValue;
            }
            try
            {
                if (cpuMonitor.MonitorSetting.MonitorFlag == 1 && monitor == 0)
                {
                    cpuMonitor.Status = new CpuStatus(Index);
                }
                cpuMonitor.MonitorSetting.MonitorFlag = monitor;
                cpuMonitor.MonitorSetting.ReportFlag = report;
            }
            catch (RegistryAccessException e)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Acquires the thresholds in use, in percent; the defaults while none are set.
        /// </summary>
        /// <param name="upper">Fatal, FatalRecover, Warning and WarningRecover; -1 each on failure.</param>
        /// <param name="lower">Always four zeros.</param>
        /// <returns>0 on success, uint.MaxValue on failure.</returns>
        [ManagementTask]
        public UInt32 GetThreshold(out Int64[] upper, out Int64[] lower)
        {
            CpuTraceLog.MethodStart();
            lower = new Int64[4];
            upper = new Int64[] { -1, -1, -1, -1 };
            try
            {
                MonitorThreshold threshold = cpuMonitor.MonitorSetting.ThresholdSet.Upper;
                if (threshold.Fatal == -1)
                {
                    threshold = cpuMonitor.MonitorSetting.ThresholdSet.UpperDefault;
                }
                lock (threshold)
                {
                    upper = new Int64[] { threshold.Fatal, threshold.FatalRecover, threshold.Warning, threshold.WarningRecover };
                }
            }
            catch (RegistryAccessException e)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Sets the thresholds, in percent.
        /// </summary>
        /// <param name="upper">
        /// Fatal, FatalRecover, Warning and WarningRecover, each lower than the one before,
        /// within 0 - 100; others are refused.
        /// </param>
        /// <param name="lower">Not used.</param>
        /// <returns>0 on success, uint.MaxValue on invalid arguments or failure.</returns>
        [ManagementTask]
        public UInt32 SetThreshold(Int64[] upper, Int64[] lower)
        {
            CpuTraceLog.MethodStart();
            if (!(upper[0] <= 100 && upper[0] > upper[1] && upper[1] > upper[2] && upper[2] > upper[3] && upper[3] >= 0))
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "SetThreshold Check Error{0}:{1}:{2}:{3}", upper[0], upper[1], upper[2], upper[3]);
                return uint.MaxValue;
            }
            MonitorThresholdSet threshold = cpuMonitor.MonitorSetting.ThresholdSet;
            if (threshold.SetThreshold(upper) == -1)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "SetThreshold Error");
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Acquires the default thresholds, in percent.
        /// </summary>
        /// <param name="upper">Fatal, FatalRecover, Warning and WarningRecover.</param>
        /// <param name="lower">Always four zeros.</param>
        /// <returns>0.</returns>
        [ManagementTask]
        public UInt32 GetDefaultThreshold(out Int64[] upper, out Int64[] lower)
        {
            CpuTraceLog.MethodStart();
            MonitorThreshold threshold = cpuMonitor.MonitorSetting.ThresholdSet.UpperDefault;
            upper = new Int64[] { threshold.Fatal, threshold.FatalRecover, threshold.Warning, threshold.WarningRecover };
            lower = new Int64[4];
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Acquires the sampling interval of every slot.
        /// </summary>
        /// <param name="interval">The interval in seconds, -1 on failure.</param>
        /// <param name="count">Not supported: -1.</param>
        /// <returns>0 on success, uint.MaxValue on failure.</returns>
        [ManagementTask]
        public UInt32 GetSampleInterval(out Int16 interval, out Int16 count)
        {
            CpuTraceLog.MethodStart();
            count = -1;
            try
            {
                interval = cpuMonitor.MonitorSetting.Shared.SampleInterval;
            }
            catch (RegistryAccessException e)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                interval = -1;
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Sets the sampling interval of every slot. A running thread applies it at its next
        /// sample, starting the averages afresh.
        /// </summary>
        /// <param name="interval">
        /// The interval in seconds, 1 - 60, so that a minute holds at least one sample; others
        /// are refused.
        /// </param>
        /// <param name="count">Not used.</param>
        /// <returns>0 on success, uint.MaxValue on invalid arguments or failure.</returns>
        [ManagementTask]
        public UInt32 SetSampleInterval(Int16 interval, Int16 count)
        {
            CpuTraceLog.MethodStart();
            if (interval < 1 || interval > Time.SecondsPerMinute)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "Argument is Invalid. interval:{0}", interval);
                return uint.MaxValue;
            }
            try
            {
                cpuMonitor.MonitorSetting.Shared.SampleInterval = interval;
            }
            catch (RegistryAccessException e)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                return uint.MaxValue;
            }
            CpuTraceLog.MethodEnd();
            return 0;
        }

        /// <summary>
        /// Acquires the default sampling interval.
        /// </summary>
        /// <param name="interval">The interval in seconds.</param>
        /// <param name="count">Not supported: -1.</param>
        /// <returns>0.</returns>
        [ManagementTask]
        public UInt32 GetDefaultSampleInterval(out Int16 interval, out Int16 count)
        {
            interval = cpuMonitor.MonitorSetting.Shared.SampleIntervalDefault;
            count = -1;
            return 0;
        }

        /// <summary>
        /// Starts the monitoring thread of every slot.
        /// </summary>
        /// <returns>0 on success, uint.MaxValue on failure.</returns>
        [ManagementTask]
        public static UInt32 StartMonitoringThread()
        {
            CpuTraceLog.MethodStart();
            bool ret = CpuMonitor.MonitorThreadStart();
            CpuTraceLog.OutputLog(ret ? TraceLog.Trace : TraceLog.Error, "ret:{0}", ret);
            return ret ? 0 : uint.MaxValue;
        }

        /// <summary>
        /// Stops the monitoring thread of every slot.
        /// </summary>
        /// <returns>0 on success, uint.MaxValue on failure.</returns>
        [ManagementTask]
        public static UInt32 StopMonitoringThread()
        {
            CpuTraceLog.MethodStart();
            bool ret = CpuMonitor.MonitorThreadStop();
            CpuTraceLog.OutputLog(ret ? TraceLog.Trace : TraceLog.Error, "ret:{0}", ret);
            return ret ? 0 : uint.MaxValue;
        }
#endregion

#region Property
        /// <summary>
        /// The slot: 0 for the total, n for the n-th processor.
        /// </summary>
        [ManagementKey]
        public uint Index { get; private set; }

        /// <summary>The load of the last minute, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadOneMinute { get { return GetLoad(LoadTarget.OneMinute); } }

        /// <summary>The load of the last 5 minutes, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadFiveMinutes { get { return GetLoad(LoadTarget.FiveMinutes); } }

        /// <summary>The load of the last 30 minutes, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadThirtyMinutes { get { return GetLoad(LoadTarget.ThirtyMinutes); } }

        /// <summary>The load of the last hour, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadOneHour { get { return GetLoad(LoadTarget.OneHour); } }

        /// <summary>The load of the last day, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadOneDay { get { return GetLoad(LoadTarget.OneDay); } }

        /// <summary>The load of the last week, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadOneWeek { get { return GetLoad(LoadTarget.OneWeek); } }

        /// <summary>The privileged load of the last minute, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadPrivileged { get { return GetLoad(LoadTarget.Privileged); } }

        /// <summary>The user load of the last minute, in percent.</summary>
        [ManagementProbe]
        public Int64 LoadUser { get { return GetLoad(LoadTarget.User); } }

        /// <summary>
        /// The status of the slot. With monitoring on and no thread running, it is decided now
        /// from the last sample, without an alert.
        /// </summary>
        [ManagementProbe]
        public Int16 Status
        {
            get
            {
                CpuTraceLog.MethodStart();
                Int16 ret = 0;
                try
                {
                    if (!CpuMonitor.MonitorThreadRunning && cpuMonitor.MonitorSetting.MonitorFlag == 1)
                    {
                        LoadTarget target = (LoadTarget)cpuMonitor.MonitorSetting.Shared.MonitorTarget;
                        cpuMonitor.Status.UpdateAndAlert(GetLoad(target), cpuMonitor.MonitorSetting.ThresholdSet.Upper, AlertMode.None);
                    }
                    ret = (Int16)cpuMonitor.Status.Status;
                }
                catch (RegistryAccessException e)
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
                }
                CpuTraceLog.MethodEnd();
                return ret;
            }
        }

        /// <summary>
        /// 1 while the monitoring thread runs, else 0.
        /// </summary>
        [ManagementProbe]
        public uint ThreadRunning
        {
            get { return CpuMonitor.MonitorThreadRunning ? 1u : 0u; }
        }

        /// <summary>
        /// The load of a target: its average while the thread samples, else the last sample of
        /// the slot (averages are kept only by the thread).
        /// </summary>
        private long GetLoad(LoadTarget target)
        {
            CpuLoad load = cpuMonitor.Load;
            if (CpuMonitor.MonitorThreadRunning && !CpuMonitor.IsResetting && load != null)
            {
                return load[target];
            }
            sbyte[] percent = CpuPerfCount.Percent[Index];
            switch (target)
            {
                case LoadTarget.Privileged:
                    return percent[(int)LoadType.Privileged];
                case LoadTarget.User:
                    return percent[(int)LoadType.User];
                default:
                    return percent[(int)LoadType.Total];
            }
        }
#endregion
    }
}
