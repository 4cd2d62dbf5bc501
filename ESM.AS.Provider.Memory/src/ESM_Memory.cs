using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;
using System;
using System.Management;

namespace ESM.AS.Provider.Memory
{
    /// <summary>
    /// The class which has methodology which corresponds to a management setting class.
    /// </summary>
    [System.Management.Instrumentation.ManagementEntity]
    public class ESM_Memory : GeneralInformation.ESM_Device, IDisposable
    {

#region Setting Membar
        /// <summary>
        /// Monitor
        /// </summary>
        internal MemoryMonitor memoryMonitor;

        /// <summary>
        /// DeviceType
        /// </summary>
        internal DeviceType MemType;
#endregion

#region Setting Method
        /// <summary>
        /// The method which acquires a monitoring function is executing or not.
        /// </summary>
        /// <param name="monitor">
        /// It is 0 when the monitoring function of memory is not executing.
        /// When memory monitors and the function works, it will be set to 1.
        /// When the acquisition of information is failed, it will be set to -1.
        /// </param>
        /// <param name="report">
        /// It is 0 when an alert notice function invalid.
        /// When the function of an alert notice works, it will be set to 1.
        /// When the acquisition of information is failed, it will be set to -1.
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When the acquisition of information is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 GetFlags(out Int16 monitor, out Int16 report)
        {
            // Reads both flags as stored in the monitor settings. The return value is 0 on success
            // or uint.MaxValue on a registry failure.
            MemoryTraceLog.MethodStart(this.MemType);

            try
            {
                // On a registry failure, both out values become -1 and the method returns
                // uint.MaxValue, so callers must check the return value before trusting either
                // flag.
                monitor = memoryMonitor.MonitorSetting.MonitorFlag;
                report = memoryMonitor.MonitorSetting.ReportFlag;
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "GetFlags:{0}:{1}", monitor, report);
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                monitor = -1;
                report = -1;
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which makes setting of a monitoring function executing or not.
        /// </summary>
        /// <param name="monitor">
        /// Please setting 0 when setting that a monitoring function is not executing.
        /// Please setting 1 when setting that a monitoring function is executing.
        /// If the setting other than 0 or 1 is tried, A process will be an error.
        /// </param>
        /// <param name="report">
        /// Please setting 0 when setting that an alert notice function is invalid. 
        /// Please setting 1 when setting that an alert notice function is valid. 
        /// If the setting other than 0 or 1 is tried, A process will be an error.
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        /// <remarks>
        /// When a monitoring function was stopped, all the statuses will return to default setting.
        /// </remarks>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 SetFlags(Int16 monitor, Int16 report)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // Both flags are validated before anything is touched, so an invalid pair never leaves
            // one flag written and the other not.
            if ((monitor != 0 && monitor != 1) ||
                (report != 0 && report != 1))
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Warning, "Argument is Invalid. monitorFlag:{0} reportFlag:{1}", monitor, report);
                return uint.MaxValue;
            }

            try
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.MonitorSetting.MonitorFlag:{0} monitor:{1}", memoryMonitor.MonitorSetting.MonitorFlag, monitor);
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.MonitorSetting.ReportFlag:{0} report:{1}", memoryMonitor.MonitorSetting.ReportFlag, report);
                // The status is reset only on the transition from monitoring on to monitoring off.
                // It runs before the flag is overwritten, so the old value is still readable here.
                // Turning monitoring on, or writing 0 over 0, leaves the status as it is.
                if (memoryMonitor.MonitorSetting.MonitorFlag == 1 &&
                    monitor == 0)
                {
                    memoryMonitor.StatusReset();
                }

                // The old flag is captured before the write, because the wake-up below depends on
                // whether the monitor flag actually changed.
                Int16 oldMonitorFlag = memoryMonitor.MonitorSetting.MonitorFlag;
                memoryMonitor.MonitorSetting.MonitorFlag = monitor;
                memoryMonitor.MonitorSetting.ReportFlag = report;

                // The thread is signalled only when it is running and the monitor flag changed. A
                // change to the report flag alone sends no signal.
                if (memoryMonitor.MonitorThreadRunning == true &&
                    oldMonitorFlag != monitor)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "MonitorChangeEvent.Set()");
                    memoryMonitor.MonitorChangeEvent.Set();
                }
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        ///  The method which acquires the threshold which is going to be used now.
        /// </summary>
        /// <param name="upper">
        /// When memory usage exceeds a threshold, it will lead to the status of WarningOver or FatalOver.
        /// In this case, an alert notice will be transmitted if froper setting is done.
        /// </param>
        /// <param name="lower">
        /// Lower argument is made to transmit the returned threshold value to any management object.
        /// Since the notification of lower is not performed usually,it defines it as a variable for forms.(Please setting null.)
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 GetThreshold(out Int64[] upper, out Int64[] lower)
        {
            MemoryTraceLog.MethodStart(this.MemType);
            // lower is always returned as four zeros and is never filled.
            lower = new Int64[4];

            // Value atr initialization
            upper = new Int64[] { 
                                     -1, 
                                     -1,
                                     -1,
                                     -1
                                 };
            // maxUsed is filled only by GetUsedMemorySize, and only on the default-threshold path.
            UInt64 maxUsed = 0;

            try
            {
                MonitorThreshold threshold = memoryMonitor.MonitorSetting.ThresholdSet.Upper;
                // All four values are copied under the lock so they come from a single consistent
                // set while SetThreshold may be replacing them.
                lock (threshold)
                {
                    upper[0] = threshold.Fatal;
                    upper[1] = threshold.FatalRecover;
                    upper[2] = threshold.Warning;
                    upper[3] = threshold.WarningRecover;
                }
                
                // When return the threshold value for WMI at the first.
                MonitorThreshold upperDefault;
                // A Fatal value of -1 means no upper threshold set is in use yet, so defaults
                // derived from current memory are returned instead. Only Fatal is tested.
                // FatalRecover, Warning and WarningRecover keep whatever the stored set held until
                // they are overwritten below.
                if (upper[0] == -1)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "threshold.Fatal:-1");
                    upperDefault = memoryMonitor.MonitorSetting.ThresholdSet.UpperDefault;

                    // GetUsedMemorySize also writes memoryMonitor.Size through its out parameter,
                    // so this call refreshes the value later returned by Used.
                    if (MemoryUsage.GetUsedMemorySize(this.MemType, out memoryMonitor.Size, out maxUsed) == false)
                    {
                        MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "GetUsedMemorySize Error");
                        return uint.MaxValue;
                    }

                    // Default thresholds are stored as percentages and scaled to the current
                    // maxUsed here. Multiplying before dividing keeps integer precision; the
                    // division truncates. For example, with maxUsed 1050 and a Fatal default of
                    // 95, 1050 * 95 / 100 = 99750 / 100 = 997.
                    upper[0] = (Int64)maxUsed * upperDefault.Fatal / 100;
                    upper[1] = (Int64)maxUsed * upperDefault.FatalRecover / 100;
                    upper[2] = (Int64)maxUsed * upperDefault.Warning / 100;
                    upper[3] = (Int64)maxUsed * upperDefault.WarningRecover / 100;
                }

                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "upper[0]:{0} upper[1]:{1} upper[2]:{2} upper[3]:{3}", upper[0], upper[1], upper[2], upper[3]);
            }
            catch (Exception ex)
            {
                // Only registry, management and null-reference failures are turned into
                // uint.MaxValue with -1 thresholds. Any other exception is rethrown with `throw;`,
                // which keeps its original stack trace.
                if (ex is RegistryAccessException ||
                    ex is ManagementException ||
                    ex is NullReferenceException)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0}\n {1}", ex.Message, ex.StackTrace);
                    upper[0] = -1;
                    upper[1] = -1;
                    upper[2] = -1;
                    upper[3] = -1;
                    return uint.MaxValue;
                }
                else
                {
                    throw;
                }
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which makes the threshold value using now setting.
        /// </summary>
        /// <param name="upper">
        /// When memory usage exceeds a threshold, it will lead to the status of WarningOver or FatalOver.
        /// In this case, an alert notice will be transmitted if froper setting is done.
        /// </param>
        /// <param name="lower">
        /// Lower argument is made to transmit the returned argument to any management object.
        /// Since the notification of lower is not performed usually,it defines it as a variable for forms.(Please setting null.)
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 SetThreshold(Int64[] upper, Int64[] lower)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            Int32 ret;
            try
            {
                // Comparison check of incoming argument （upper>lower）
                if ((upper[0] > upper[1]) &&
                     (upper[1] > upper[2]) &&
                     (upper[2] > upper[3]))
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "SetThreshold Check OK{0}:{1}:{2}:{3}", upper[0], upper[1], upper[2], upper[3]);
                    MonitorThresholdSet threshold = memoryMonitor.MonitorSetting.ThresholdSet;
                    // This locks the same Upper object that GetThreshold locks while copying, so a
                    // reader never sees a mix of old and new values from one update.
                    lock (threshold.Upper)
                    {
                        ret = threshold.SetThreshold(upper);
                    }
                }
                else
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "SetThreshold Check Error{0}:{1}:{2}:{3}", upper[0], upper[1], upper[2], upper[3]);
                    return uint.MaxValue;
                }
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                return uint.MaxValue;
            }
            catch (SystemException ex) when (ex is IndexOutOfRangeException || ex is NullReferenceException)
            {
                // Fewer than four upper values, or none.
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "SetThreshold Check Error {0}", ex.Message);
                return uint.MaxValue;
            }

            // A return of -1 from the threshold set means the new values were not stored. The
            // caller gets uint.MaxValue.
            if (ret == -1)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "SetThreshold Error");
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which acquires the default threshold.
        /// </summary>
        /// <param name="upper">
        /// When memory usage exceeds a threshold, it will lead to the status of WarningOver or FatalOver.
        /// In this case, an alert notice will be transmitted if froper setting is done.
        /// </param>
        /// <param name="lower">
        /// Lower argument is made to transmit the returned argument to any management object.
        /// Since the notification of lower is not performed usually,it defines it as a variable for forms.(Please setting null.)
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 GetDefaultThreshold(out Int64[] upper, out Int64[] lower)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // Use for inmitalization of return value.
            lower = new Int64[4];
            UInt64 maxUsed = 0;

            try
            {
                // UpperDefault holds percentages of maxUsed, not absolute sizes. They are scaled
                // after the current memory size is read.
                MonitorThreshold threshold = memoryMonitor.MonitorSetting.ThresholdSet.UpperDefault;

                // Get size of using memory
                if (MemoryUsage.GetUsedMemorySize(this.MemType, out memoryMonitor.Size, out maxUsed) == false)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "GetUsedMemorySize Error");
                    upper = new Int64[] { 
                                             -1, 
                                             -1,
                                             -1,
                                             -1
                                         };
                    return uint.MaxValue;
                }

                // Each element is the default percentage of the current maxUsed, truncated. Its
                // order matches GetThreshold: Fatal, FatalRecover, Warning, WarningRecover.
                upper = new Int64[] 
                { 
                    (Int64)maxUsed * threshold.Fatal / 100,  
                    (Int64)maxUsed * threshold.FatalRecover / 100, 
                    (Int64)maxUsed * threshold.Warning / 100,
                    (Int64)maxUsed * threshold.WarningRecover / 100
                };

                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "upper[0]:{0} upper[1]:{1} upper[2]:{2} upper[3]:{3}", upper[0], upper[1], upper[2], upper[3]);
            }
            catch (Exception ex)
            {
                if (ex is RegistryAccessException ||
                    ex is ManagementException ||
                    ex is NullReferenceException)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0}\n {1}", ex.Message, ex.StackTrace);
                    upper = new Int64[] { 
                                             -1, 
                                             -1,
                                             -1,
                                             -1
                                         };
                    return uint.MaxValue;
                }
                else
                {
                    throw;
                }
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which acquires information and frequency count about a sampling interval.
        /// </summary>
        /// <param name="interval">
        /// The sampling interval when monitoring memory is returned.
        /// When the acquisition of information is failed, it will be set to -1.
        /// </param>
        /// <param name="count">
        /// Since it is not supported about to set up, it sets to -1.
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 GetSampleInterval(out Int16 interval, out Int16 count)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // Use for inmitalization of return value.
            count = -1;

            try
            {
                interval = memoryMonitor.MonitorSetting.Shared.SampleInterval;
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "interval:{0}", interval);
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                interval = -1;
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which makes sampling interval setting.
        /// </summary>
        /// <param name="interval">
        /// Sampling interval when monitoring memory is set up.
        /// Unit:seconds
        /// Please setting to 1 - 32767. If you set up outside of this range, an error will be returned.
        /// </param>
        /// <param name="count">
        /// Since it is not supported about to set up, it is not used.
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 SetSampleInterval(Int16 interval, Int16 count)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // Zero and negative intervals are rejected before any setting is written.
            if ((interval <= 0) || (interval > 32767))
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "Argument is Invalid. interval:{0}", interval);
                return uint.MaxValue;
            }

            try
            {
                // The stored interval is written whether or not the thread runs. Only a running
                // thread is signalled to pick up the change.
                memoryMonitor.MonitorSetting.Shared.SampleInterval = interval;

                if (memoryMonitor.MonitorThreadRunning == true)
                {
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "MonitorChangeEvent.Set()");
                    memoryMonitor.MonitorChangeEvent.Set();
                }

                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.MonitorSetting.Shared.SampleInterval:{0}", memoryMonitor.MonitorSetting.Shared.SampleInterval);
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which acquires default setting content of a sampling interval.
        /// </summary>
        /// <param name="interval">
        /// The sampling interval when monitoring memory is returned.
        /// When the acquisition of information is failed, it will be set to -1.
        /// </param>
        /// <param name="count">
        /// Since it is not supported about to set up, it sets to -1.
        /// </param>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 GetDefaultSampleInterval(out Int16 interval, out Int16 count)
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // Use for inmitalization of return value.
            count = -1;

            try
            {
                // This is the default interval only. The interval in use is read from
                // SampleInterval.
                interval = memoryMonitor.MonitorSetting.Shared.SampleIntervalDefault;
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "interval:{0}", interval);
            }
            catch (RegistryAccessException mre)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0} {1} {2}", mre.Message, mre.InnerException.GetType(), mre.InnerException.Message);
                interval = -1;
                return uint.MaxValue;
            }

            MemoryTraceLog.MethodEnd(this.MemType);
            return 0;
        }

        /// <summary>
        /// The method which activates a monitoring thread.
        /// </summary>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 StartMonitoringThread()
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // The monitor's boolean result is mapped to the management convention of 0 for success
            // and uint.MaxValue for failure.
            bool ret = memoryMonitor.MonitorThreadStart();
            if (ret)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "ret:true");
                MemoryTraceLog.MethodEnd(this.MemType);
                return 0;
            }
            else
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "ret:false");
                MemoryTraceLog.MethodEnd(this.MemType);
                return uint.MaxValue;
            }
        }

        /// <summary>
        /// The method which suspends a monitoring thread.
        /// </summary>
        /// <returns>
        /// When a process is completed successfully, it will be set to 0.
        /// When there are invalid arguments or setting is failed, it will be set to uint.MaxValue.
        /// </returns>
        [System.Management.Instrumentation.ManagementTask]
        public UInt32 StopMonitoringThread()
        {
            MemoryTraceLog.MethodStart(this.MemType);

            // The boolean stop result is mapped to 0 on success or uint.MaxValue on failure, in
            // the same way as starting.
            bool ret = memoryMonitor.MonitorThreadStop();
            if (ret)
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "ret:true");
                MemoryTraceLog.MethodEnd(this.MemType);
                return 0;
            }
            else
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "ret:false");
                MemoryTraceLog.MethodEnd(this.MemType);
                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Releases the monitor.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed after an explicit dispose, so the finalizer does not run
            // Dispose(false) a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the monitor when disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The monitor is released only on the explicit dispose path. The finalizer path does
            // not touch other managed objects, which may already have been finalized. Setting the
            // field to null makes a repeated Dispose do nothing.
            if (disposing && memoryMonitor != null)
            {
                memoryMonitor.Dispose();
                memoryMonitor = null;
            }
        }

        ~ESM_Memory()
        {
            // The finalizer passes false, so it never disposes the monitor.
            Dispose(false);
        }
#endregion

#region Property
        /// <summary>
        /// The method which acquires the latest memory usage.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public UInt64 Used
        {
            // This returns the last sampled size without sampling. The value changes only when
            // something else refreshes memoryMonitor.Size.
            get
            {
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.Size:{0}", memoryMonitor.Size);

                return memoryMonitor.Size;
            }
        }

        /// <summary>
        /// The method for acquiring the latest usage situation.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public Int16 Status
        {
            get
            {
                MemoryTraceLog.MethodStart(this.MemType);

                UInt64 maxUsed;
                Int16 ret = 0;
                try
                {
                    // When the thread is stopped but the monitor flag is 1, the status is
                    // recomputed on demand from a fresh sample against the Upper thresholds with
                    // AlertMode.None. Otherwise the last status held by the monitor is returned
                    // unchanged.
                    if (memoryMonitor.MonitorThreadRunning == false)
                    {
                        MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.MonitorThreadRunning:{0}", memoryMonitor.MonitorThreadRunning);
                        if (memoryMonitor.MonitorSetting.MonitorFlag == 1)
                        {
                            MonitorThreshold threshold = memoryMonitor.MonitorSetting.ThresholdSet.Upper;
                            MemoryUsage.GetUsedMemorySize(this.MemType, out memoryMonitor.Size, out maxUsed);
                            memoryMonitor.Status.UpdateAndAlert(memoryMonitor.Size, threshold, AlertMode.None);
                            MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.Status.UpdateAndAlert:{0}", memoryMonitor.Size);
                        }
                    }
                    // The monitor's status value is narrowed to Int16 for the management probe.
                    ret = (Int16)memoryMonitor.Status.Status;
                    MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.Status.Status:{0}", ret);
                }
                catch (Exception ex)
                {
                    // On a caught failure, ret keeps its initial 0, so the probe returns 0 rather
                    // than an error value.
                    if (ex is RegistryAccessException ||
                        ex is ManagementException ||
                        ex is NullReferenceException)
                    {
                        MemoryTraceLog.OutputLog(this.MemType, TraceLog.Error, "{0}\n {1}", ex.Message, ex.StackTrace);
                    }
                    else
                    {
                        throw;
                    }
                }

                MemoryTraceLog.MethodEnd(this.MemType);
                return ret;
            }
        }

        /// <summary>
        /// The method which acquires the surveillance condition of memory.
        /// </summary>
        [System.Management.Instrumentation.ManagementProbe]
        public uint ThreadRunning
        {
            get
            {
                MemoryTraceLog.MethodStart(this.MemType);
                MemoryTraceLog.OutputLog(this.MemType, TraceLog.Trace, "memoryMonitor.MonitorThreadRunning:{0}", memoryMonitor.MonitorThreadRunning);

                // The running state is reported as 1 when running and 0 otherwise, because the
                // probe is exposed as uint rather than bool.
                if (memoryMonitor.MonitorThreadRunning)
                {
                    MemoryTraceLog.MethodEnd(this.MemType);
                    return 1;
                }
                else
                {
                    MemoryTraceLog.MethodEnd(this.MemType);
                    return 0;
                }
            }
        }
#endregion
    }
}
