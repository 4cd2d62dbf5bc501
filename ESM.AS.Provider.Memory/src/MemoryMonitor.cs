/*
 * Runs one background thread per memory device type that samples used memory, keeps the last good
 * value in Size and, when monitoring is enabled, passes it to the status object for comparison
 * against the upper threshold and alerting. Start and stop are serialized by threadOperationLock
 * through TryEnter, so a caller that finds the lock held gets false instead of waiting. Between
 * samples the loop waits on ThreadStopEvent and MonitorChangeEvent: the stop event ends the loop
 * and the change event triggers an early sample. CorrectMonitorThread reads a WMI
 * InstalledServiceMode flag and either stops a thread that should not run or reports false when
 * one should be running but is not.
 */
using System;
using System.Management;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;


namespace ESM.AS.Provider.Memory
{
    using Monitor = System.Threading.Monitor;
    /// <summary>
    /// The class represents a memory monitor object.
    /// The memory monitor object provide collect data by monitor thread.
    /// </summary>
    internal class MemoryMonitor : IDisposable
    {
        /*****************************************************
         * WMI ESM_GeneralInformation class object path.     * 
         *****************************************************/
        #region WMI General Information Path
        ///<summary>The ESM_GeneralInformation class object path. Use prefetch</summary>
        private const string wmiGinfoPath = "root/ESMPRO/AS:ESM_GeneralInformation=@";
        #endregion

        /// <summary>
        /// Last successfully sampled used-memory size, written by the monitor thread; a failed
        /// sample leaves the previous value in place.
        /// </summary>
        internal ulong Size;
        internal MonitorSetting MonitorSetting;
        internal MemoryStatus Status;
        private DeviceType MemType ;

        /// <summary>
        /// Set true on entry to the thread routine and false in its finally block;
        /// CorrectMonitorThread reads it from other threads to decide whether monitoring is active.
        /// </summary>
        internal bool MonitorThreadRunning = false;
        private Thread monitorThread = null;
        private ManagementObject wmiGinfo;
        /// <summary>
        /// Manual reset, so once set it stays signaled until MonitorThreadStart resets it; it is
        /// index 0 in the wait array, and WaitAny reports the lowest signaled index, so stop wins
        /// when both events are set.
        /// </summary>
        internal EventWaitHandle ThreadStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Manual reset and signaled from outside to wake the loop for an immediate resample; the
        /// loop resets it after every wait.
        /// </summary>
        internal EventWaitHandle MonitorChangeEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Guards start and stop; both take it with TryEnter, so they never block on each other.
        /// </summary>
        internal object threadOperationLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryMonitor"/> class.
        /// The constructor load setting info from registry.
        /// </summary>
        internal MemoryMonitor(DeviceType memType)
        {
            MemoryTraceLog.MethodStart(memType);

            // Settings are built once here; the loop reads them live through this field on every
            // pass.
            MonitorSetting = MonitorSettingBuilder.Build(memType, 0);
            MemType = memType;
            Status = new MemoryStatus(MemType);
            MemoryTraceLog.MethodEnd(memType);
        }

        /// <summary>
        /// Start Monitor Thread
        /// </summary>
        /// <returns>true if started</returns>
        internal bool MonitorThreadStart()
        {
            MemoryTraceLog.MethodStart(MemType);

            // No timeout: if a start or stop is already in progress, return false at once.
            if (!Monitor.TryEnter(threadOperationLock)){
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "System.Threading.Monitor.TryEnter:false");
                return false;
            }
            // Cleared before the liveness check so a new thread does not see the signal left by an
            // earlier stop and exit immediately.
            ThreadStopEvent.Reset();
            // An already running thread counts as success and no second thread is created.
            if (monitorThread != null && monitorThread.IsAlive){
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "monitorThread.IsAlive:true");
                Monitor.Exit(threadOperationLock);
                return true;
            }

            // A fresh Thread each time, since a finished Thread object cannot be started again.
            monitorThread = new Thread(MonitorThreadRoutine);
            bool result = true;
            try
            {
                monitorThread.Start();
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "monitorThread.Start()");
            }
            catch (SystemException e)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "{0}:{1}", e.GetType(), e.Message);
                // Only these two exceptions become a false result; any other SystemException is
                // rethrown after logging, and the finally still releases the lock.
                if (e is System.Threading.ThreadStateException ||
                    e is System.OutOfMemoryException)
                {//ThreadState is not Unstarted or OutOfMemory
                    result = false;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                Monitor.Exit(threadOperationLock);
            }
            MemoryTraceLog.MethodEnd(MemType);
            return result;
        }

        /// <summary>
        /// Stop Monitor Thread
        /// </summary>
        /// <returns>true if closed</returns>
        internal bool MonitorThreadStop()
        {
            MemoryTraceLog.MethodStart(MemType);

            if (!Monitor.TryEnter(threadOperationLock))
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "System.Threading.Monitor.TryEnter:false");
                return false;
            }
            // Never started, or already stopped and cleared: nothing to do, so report success.
            if (monitorThread == null)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "monitorThread:null");
                Monitor.Exit(threadOperationLock);
                return true;
            }
            // Signal first so the loop's WaitAny returns index 0 and breaks; Join then waits
            // without a timeout, and finishes any sample in progress, while the lock is held, so
            // concurrent start or stop calls return false meanwhile.
            ThreadStopEvent.Set();
            bool result = true;
            try
            {
                monitorThread.Join();
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "monitorThread.Join() End");
                // Cleared only after a successful join; on failure the reference stays so a later
                // start still sees the thread through IsAlive.
                monitorThread = null;
            }
            catch (SystemException e)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "{0}:{1}", e.GetType(), e.Message);
                if (e is ThreadStateException ||
                    e is ThreadInterruptedException)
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
                Monitor.Exit(threadOperationLock);
            }
            MemoryTraceLog.MethodEnd(MemType);
            return result;
        }

        /// <summary>
        /// Monitor thread handler.
        /// </summary>
        private void MonitorThreadRoutine()
        {
           MemoryTraceLog.MethodStart(MemType);

           // From here until the finally block runs, CorrectMonitorThread treats monitoring as
           // active.
           MonitorThreadRunning = true;
           try
           {
               MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "MonitorLoop Start");
               MonitorLoop();
           }
           catch (RegistryAccessException e)
           {
               // Assumes the exception carries an InnerException; a registry failure ends the
               // thread and writes a general event, and exceptions of other types are not caught
               // here.
               MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "{0} {1} {2}",
                                          e.Message, e.InnerException.GetType(), e.InnerException.Message);
               MemoryAlert.WriteGeneralEvent(MemType,"ESM_Memory MonitorThread is abort. Failed to access registry.");
           }
           finally
           {
               // Cleared on every exit, normal or exceptional.
               MonitorThreadRunning = false;
           }
           MemoryTraceLog.MethodEnd(MemType);
        }

        /// <summary>
        /// Start memory monitoring.
        /// </summary>
        /// <remarks>
        /// Abnormal termination of monitor thread because of the following
        /// two exceptions reason are not handled.
        /// ManagementException
        /// RegistryAccessException
        /// </remarks>
        private void MonitorLoop()
        {
            MemoryTraceLog.MethodStart(MemType);

            // The shared settings object is captured once, but SampleInterval is reread from it
            // each pass; MonitorFlag, ReportFlag and ThresholdSet are reread through
            // MonitorSetting.
            MonitorSharedSetting sharedSetting = MonitorSetting.Shared;
            int waitMilliseconds = 0;
            int interval = -1;
            ulong usedSize = 0, maxSize = 0;
            // Measures the time spent sampling so the wait can subtract it and keep the period
            // close to the interval.
            Stopwatch timer = Stopwatch.StartNew();
            WaitHandle[] handles = new WaitHandle[] { 
                                     ThreadStopEvent,
                                     MonitorChangeEvent,
                                  };

            while (true)
            {
                interval = sharedSetting.SampleInterval;

                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "MonitorSetting.MonitorFlag:{0}, Interval:{1}", MonitorSetting.MonitorFlag, interval);
                //メモリ情報取得,

                bool isSucceed = true;
                // A false return, ManagementException or NullReferenceException skips the update
                // and the alert for this pass only; the loop keeps running.
                try
                {
                    isSucceed = MemoryUsage.GetUsedMemorySize(MemType, out usedSize, out maxSize);
                }
                catch (ManagementException exc)
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "{0}", exc.Message);
                    isSucceed = false;
                }
                catch (NullReferenceException e)
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "{0}\n {1}", e.Message, e.StackTrace);
                    isSucceed = false;
                }
                if (isSucceed)
                {
                    Size = usedSize;
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "Size:{0} memSize:{1}", Size, usedSize);
                    
                    // With any flag other than 1, Size is still updated but no threshold check or
                    // alert happens.
                    if (MonitorSetting.MonitorFlag == 1)
                    {
                        MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "MonitorSetting.MonitorFlag:1");
                        //監視する設定の場合、閾値と比較してアラート送信
                        AlertMode mode = (MonitorSetting.ReportFlag == 1) ? AlertMode.All : AlertMode.EventLogOnly;

                        // Only the upper threshold takes part in the comparison.
                        Status.UpdateAndAlert(Size,  MonitorSetting.ThresholdSet.Upper, mode);
                        MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "Size:{0} ", Size);
                    }
                }
                if (interval > 0)
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "ElapsedMilliseconds:{0}", timer.ElapsedMilliseconds);
                    // Example: an interval of 10 s and a sample taking 300 ms give a wait of 9700
                    // ms; a sample taking 12000 ms gives -2000, which is clamped to 0 so the next
                    // pass starts immediately.
                    waitMilliseconds = interval * 1000 - (int)timer.ElapsedMilliseconds;
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "waitMilliseconds:{0}", waitMilliseconds);
                    if (waitMilliseconds < 0)
                    {
                        waitMilliseconds = 0;
                        MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "waitMilliseconds < 0 waitMilliseconds:{0}", waitMilliseconds);
                    }
                }
                else
                {
                    // An interval of zero or less waits forever, so sampling resumes only on the
                    // change event, and the stop event still ends the loop.
                    waitMilliseconds = -1;
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "interval >= 0 waitMilliseconds:{0}", waitMilliseconds);
                }
                // Reset stops and zeroes the timer; it restarts only after the wait, so the next
                // measurement covers only sampling time.
                timer.Reset();
                 //ThreadControlの終了通知を待つ 
                int handleIndex = WaitHandle.WaitAny(handles, waitMilliseconds, false);

                // A timeout or index 1 falls through to another sample; only index 0 leaves the
                // loop.
                if (handleIndex == 0)
                {//Finishイベント
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "handleIndex:{0}", handleIndex);
                    break;
                }
                if (handleIndex == 1)
                {//監視制御変更通知
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "handleIndex:{0}", handleIndex);

                }

                // Reset whether or not it fired, so one signal causes one early sample instead of
                // a busy loop.
                MonitorChangeEvent.Reset();
                //経過時間のリセット
                timer.Start();
            }
            MemoryTraceLog.MethodEnd(MemType);
        }


        /// <summary>
        /// Correct the monitor thread state.
        /// </summary>
        /// <returns>Returns true when success, otherwise returns false.</returns>
        internal bool CorrectMonitorThread()
        {
            MemoryTraceLog.MethodStart(MemType);

            bool isServiceMode = false;
            try
            {
                // Created lazily and cached; shared with prefetchWmiGinfo.
                if (wmiGinfo == null)
                {
                    wmiGinfo = new ManagementObject(wmiGinfoPath);
                }
                // A null property value converts to false, which is the same as non-service mode.
                isServiceMode = Convert.ToBoolean(wmiGinfo["InstalledServiceMode"], CultureInfo.InvariantCulture);
            }
            catch (SystemException e)
            {
                // ManagementException and InvalidCastException are logged and treated as
                // non-service mode; any other SystemException is rethrown.
                if (e is ManagementException)
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to get InstalledServiceMode. ErrorCode:{0} {1}", ((ManagementException)e).ErrorCode, e.Message);
                }
                else if (e is InvalidCastException)
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to convert InstalledServiceMode. {0}", e.Message);
                }
                else
                {
                    MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to convert InstalledServiceMode. {0}", e.Message);
                    throw;
                }
                isServiceMode = false;
            }

            // Service mode with no thread returns false for the caller to act on; non-service mode
            // with a running thread stops it; the other two combinations return true without
            // action.
            if (isServiceMode && !MonitorThreadRunning)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Warning, "MonitorThread is not running");
                return false;
            }
            else if (!isServiceMode && MonitorThreadRunning)
            {
                // The stop result is not checked, so true is returned even if TryEnter failed and
                // the thread is still running.
                MonitorThreadStop();
                MemoryTraceLog.OutputLog(MemType, TraceLog.Warning, "Thread is working in Non-ServiceMode. So, stop thread.");
            }
            MemoryTraceLog.MethodEnd(MemType);
            return true;
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose.
        /// </summary>
        /// <param name="disposing">flag.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path releases the WMI object and events; the finalizer path
            // touches no managed objects.
            if (disposing)
            {
                if (wmiGinfo != null)
                {
                    wmiGinfo.Dispose();
                }
                // The monitor loop waits on both events, so the thread is stopped with
                // MonitorThreadStop before Dispose.
                ThreadStopEvent.Dispose();
                MonitorChangeEvent.Dispose();
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Resources are already released, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalize.
        /// </summary>
        ~MemoryMonitor()
        {
            // Passes false, so nothing is released from the finalizer thread.
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Prefetch WMI GeneralInformation.
        /// </summary>
        internal void prefetchWmiGinfo()
        {
            // Creates and binds the cached WMI object ahead of time so CorrectMonitorThread does
            // not pay for the first fetch; the value read is discarded, and only
            // ManagementException is caught.
            try
            {
                if (wmiGinfo == null)
                {
                    wmiGinfo = new ManagementObject(wmiGinfoPath);
                }
                object serviceMode = wmiGinfo["InstalledServiceMode"];
            }
            catch (ManagementException e)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to get InstalledServiceMode. ErrorCode:{0} {1}", e.ErrorCode, e.Message);
            }
        }
        /// <summary>
        /// Drops the accumulated alert state by swapping in a fresh status object; the loop reads
        /// Status on each pass, so the next sample starts from the new state.
        /// </summary>
        internal void StatusReset()
        {
            MemoryTraceLog.MethodStart(MemType);
            Status = new MemoryStatus(MemType);
            MemoryTraceLog.MethodEnd(MemType);
        }

    }
}
