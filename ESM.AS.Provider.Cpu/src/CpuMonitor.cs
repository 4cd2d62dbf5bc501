/*
 * Samples CPU load on one background thread shared by all monitors and raises threshold alerts.
 * Each constructed CpuMonitor adds itself to a static list. The thread gives each monitor a fresh
 * CpuLoad and primes the counters. Then, once per sample interval, it feeds CpuPerfCount.Percent
 * into each load and passes the selected average to that monitor's CpuStatus. Start and stop are
 * serialized by one lock, and the thread ends when the manual-reset stop event is set. A cached
 * WMI object reports whether service mode is installed; when it is not, CorrectMonitorThread stops
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Management;
using System.Globalization;

using ESM.AS.Common.TraceLog;
using ESM.AS.Common.Alert;
using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Cpu
{
    internal class CpuMonitor : IDisposable
    {
        private const string wmiGinfoPath = "root/ESMPRO/AS:ESM_GeneralInformation=@";

        /// <summary>
        /// Row of CpuPerfCount.Percent this monitor reads; row 0 is the total of all CPUs.
        /// </summary>
        internal readonly uint DeviceIndex;

        private static EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        internal static bool MonitorThreadRunning = false;
        private static Thread monitorThread;
        private static object threadOperationLock = new object();

        /// <summary>
        /// Filled only by the constructor and enumerated by the monitor thread; adding a monitor
        /// while the thread is inside a foreach over it makes that foreach throw
        /// InvalidOperationException.
        /// </summary>
        private static List<CpuMonitor> monitorList = new List<CpuMonitor>(0);
        private static ManagementObject wmiGinfo;

        internal MonitorSetting MonitorSetting;
        internal CpuLoad Load;
        internal CpuStatus Status;
        /// <summary>
        /// True while UpdateInterval swaps in fresh loads and statuses.
        /// </summary>
        internal static bool IsResetting = false;

        internal CpuMonitor(uint index)
        {
            this.DeviceIndex = index;

            MonitorSetting = MonitorSettingBuilder.Build(DeviceType.Cpu, index);
            Status = new CpuStatus(index);

            if (monitorList == null)
            {
                monitorList = new List<CpuMonitor>();
            }
            monitorList.Add(this);
        }

        /// <summary>
        /// Returns false without waiting when another start or stop holds the lock. Clears the stop
        /// event first, then returns true at once if the thread is alive; otherwise starts a new
        /// thread and returns false only when Start throws ThreadStateException or
        /// OutOfMemoryException.
        /// </summary>
        internal static bool MonitorThreadStart()
        {
            if (!System.Threading.Monitor.TryEnter(threadOperationLock))
            {
                return false;
            }

            stopEvent.Reset();

            if (monitorThread != null && monitorThread.IsAlive)
            {
                System.Threading.Monitor.Exit(threadOperationLock);
                return true;
            }

            monitorThread = new Thread(MonitorThreadRoutine);

            bool result = true;
            try
            {
                monitorThread.Start();
            }
            catch (SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (ex is System.Threading.ThreadStateException || ex is System.OutOfMemoryException)
                {
                    result = false;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(threadOperationLock);
            }
            return result;
        }

        /// <summary>
        /// Sets the stop event and blocks in Join until MonitorLoop sees it at its next wait.
        /// Returns false when the lock is busy or Join fails; after a failed Join monitorThread is
        /// kept.
        /// </summary>
        internal static bool MonitorThreadStop()
        {
            if (!System.Threading.Monitor.TryEnter(threadOperationLock))
            {
                return false;
            }

            if (monitorThread == null)
            {
                System.Threading.Monitor.Exit(threadOperationLock);
                return true;
            }

            stopEvent.Set();
            bool result = true;
            try
            {
                monitorThread.Join();
                monitorThread = null;
            }
            catch (SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (ex is System.Threading.ThreadStateException || ex is System.Threading.ThreadInterruptedException)
                {
                    result = false;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(threadOperationLock);
            }
            return result;
        }

        /// <summary>
        /// Loads are built here, on the monitor thread, before the running flag is raised. A
        /// RegistryAccessException from the loop ends the thread with a trace entry and an Error
        /// event; any other exception leaves the thread unhandled. The flag drops in every case.
        /// </summary>
        private static void MonitorThreadRoutine()
        {
            foreach (CpuMonitor monitor in monitorList)
            {
				monitor.Load = new CpuLoad(monitor.DeviceIndex);
            }

            CpuMonitor.MonitorThreadRunning = true;
            try
            {
				MonitorLoop();
			}
            catch (RegistryAccessException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} {1} {2}",
                    ex.Message, ex.InnerException.GetType(), ex.InnerException.Message);
                CpuAlert.WriteGeneralEvent(EventLogEntryType.Error, "ESM_Processor MonitorThread is abort. Failed to access registry.");
            }
            finally
            {
                CpuMonitor.MonitorThreadRunning = false;
            }
        }


		private static void MonitorLoop()
		{
			if (monitorList == null || monitorList.Count == 0)
			{
				CpuTraceLog.OutputLog(TraceLog.Error, "monitorList is not build");
				CpuAlert.WriteGeneralEvent(EventLogEntryType.Error, "ESM_Processor MonitorThread can not start. monitorList is not build.");
				return;
			}

            // Every monitor uses the first monitor's shared settings. SampleInterval is in seconds
            // and is read again on each pass, so a change applies from the next cycle.
            MonitorSharedSetting shared = monitorList[0].MonitorSetting.Shared;
            int interval = shared.SampleInterval;
            int prevInterval = interval;
            UpdateInterval(interval);
            Stopwatch watch = Stopwatch.StartNew();
            // Primes the counters: the first NextValue on a rate counter has no earlier sample and
            // returns 0, so the first real reading comes after the first wait.
            CpuPerfCount.UpdatePercent();

            while (true)
            {
                interval = shared.SampleInterval;
                // A new interval clears the loads and statuses and re-primes the counters; the
                // stopwatch stays stopped at zero, so the next wait is the full interval.
                if (prevInterval != interval)
                {
                    UpdateInterval(interval);
                    prevInterval = interval;

                    watch.Reset();
                    CpuPerfCount.UpdatePercent();
                }

                CpuTraceLog.OutputLog(TraceLog.Trace, "ElapsedMilliseconds:{0}", watch.ElapsedMilliseconds);
                // The watch runs only from the end of the wait to here, so remain is the interval
                // minus the time spent sampling and alerting. With an interval of 5 and 300 ms of
                // work the wait is 4700 ms; work longer than the interval gives no wait at all.
                int remain = (interval * 1000) - (int)watch.ElapsedMilliseconds;
                watch.Reset();
                if (remain < 0)
                {
                    remain = 0;
                }

                // A set stop event ends the wait early and leaves the loop.
                if (stopEvent.WaitOne(remain, false))
                {
                    return;
                }

                watch.Start();
                CpuPerfCount.UpdatePercent();
                foreach (CpuMonitor monitor in monitorList)
                {
                    monitor.Load.Update(CpuPerfCount.Percent[monitor.DeviceIndex]);
                    CpuTraceLog.OutputLog(TraceLog.Trace, "OneM:{0}", monitor.Load[LoadTarget.OneMinute]);
                }

                LoadTarget target = (LoadTarget)shared.MonitorTarget;
                foreach (CpuMonitor monitor in monitorList)
                {
                    if (monitor.MonitorSetting.MonitorFlag != 0)
                    {
                        // Monitors with MonitorFlag 0 are sampled but never alert. ReportFlag 1
                        // selects AlertMode.All; any other value writes only the event log.
                        AlertMode mode = monitor.MonitorSetting.ReportFlag == 1 ? AlertMode.All : AlertMode.EventLog;
                        monitor.Status.UpdateAndAlert(monitor.Load[target], monitor.MonitorSetting.ThresholdSet.Upper, mode);
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads InstalledServiceMode over WMI; a ManagementException or InvalidCastException
        /// counts as non-service mode, and other exceptions are rethrown. Returns false only when
        /// service mode is on but the thread is not running. In non-service mode a running thread
        /// is stopped and true is returned.
        /// </summary>
        internal static bool CorrectMonitorThread()
        {
            bool isServiceMode = false;
            try
            {
                if (wmiGinfo == null)
                {
                    wmiGinfo = new ManagementObject(wmiGinfoPath);
                }
                isServiceMode = Convert.ToBoolean(wmiGinfo["InstalledServiceMode"], CultureInfo.InvariantCulture);
            }
            catch (SystemException ex)
            {
                if (ex is ManagementException)
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "Failed to get InstalledServiceMode. ErrorCode:{0} {1}",
                        ((ManagementException)ex).ErrorCode, ex.Message);
                }
                else if (ex is InvalidCastException)
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "Failed to convert InstalledServiceMode. {0}",
                        ex.Message);
                }
                else
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "Failed to convert InstalledServiceMode. {0}",
                        ex.Message);
                    throw;
                }
                isServiceMode = false;
            }

            if (isServiceMode && !CpuMonitor.MonitorThreadRunning)
            {
                CpuTraceLog.OutputLog(TraceLog.Warning, "MonitorThread is not running");
                // start. not try to start here.
                return false;
            }

            if (!isServiceMode && CpuMonitor.MonitorThreadRunning)
            {
                CpuMonitor.MonitorThreadStop();
                CpuTraceLog.OutputLog(TraceLog.Warning, "Thread is working in Non-ServiceMode. So, stop thread.");
            }

            return true;
        }

        #region IDisposable members

        /// <summary>
        /// wmiGinfo is static and shared, so disposing any one monitor disposes it for all of them;
        /// the next service-mode check or prefetch makes a new one.
        /// </summary>
        public void Dispose()
        {
            if (wmiGinfo != null)
            {
                wmiGinfo.Dispose();
                wmiGinfo = null;
            }
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Creates the cached object and reads InstalledServiceMode once, so the WMI object is
        /// already bound when CorrectMonitorThread reads it. Only ManagementException is caught and
        /// traced.
        /// </summary>
        internal static void prefetchWmiGinfo()
        {
            try
            {
                if (wmiGinfo == null)
                {
                    wmiGinfo = new ManagementObject(wmiGinfoPath);
                }
                object dummy = wmiGinfo["InstalledServiceMode"];
            }
            catch (ManagementException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "Failed to get InstalledServiceMode. ErrorCode:{0} {1}", ex.ErrorCode, ex.Message);
            }
        }

        /// <summary>
        /// Applies a new sample interval to the shared rate, then clears each load and replaces
        /// each status, which drops all averages and alert state. Load must already exist, as
        /// MonitorThreadRoutine ensures before the loop.
        /// </summary>
        private static void UpdateInterval(int interval)
        {
            IsResetting = true;

            CpuLoad.UpdateRate = interval;

            foreach (CpuMonitor monitor in monitorList)
            {
                monitor.Load.Reset();
                monitor.Status = new CpuStatus(monitor.DeviceIndex);
            }
            IsResetting = false;
        }
    }
}
