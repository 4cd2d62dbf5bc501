/*
 * Publishes page-file usage to WMI through one shared object. The static constructor builds that
 * object, tags it with the page-file device type, attaches a MemoryMonitor for that type, and
 * starts prefetchWmiGinfo on a separate thread. Each WMI bind returns the same object after asking
 * the monitor to correct its thread. If the monitor then reports no running thread, the used size
 * is read directly instead. Registry, WMI and null-reference failures caught here are logged
 * rather than rethrown.
 */
using System;
using System.Management;
using System.Management.Instrumentation;
using System.Threading;
using ESM.AS.Provider.Monitor;
using TraceLog = ESM.AS.Common.TraceLog;

namespace ESM.AS.Provider.Memory {
    /// <summary>
    /// Exposes the usage of the operating system's page file as a WMI singleton.
    /// </summary>
    [ManagementEntity(Singleton = true)]
    public sealed class ESM_PageFile : ESM_Memory { 
        /// <summary>
        /// Assigned once by the static constructor and returned by every Bind call, so all WMI
        /// clients share this object.
        /// </summary>
        private static ESM_PageFile memory;

        static ESM_PageFile() {
            MemoryTraceLog.MethodStart(DeviceType.PageFile);
            memory = new ESM_PageFile();
            memory.MemType = DeviceType.PageFile;
            // MemType is set first because the monitor is created for that device type.
            memory.memoryMonitor = new MemoryMonitor(memory.MemType);
            // Started on its own thread, so the static constructor does not wait for
            // prefetchWmiGinfo to finish.
            Thread thread = new Thread(memory.memoryMonitor.prefetchWmiGinfo);
            thread.Start();
            MemoryTraceLog.MethodEnd(DeviceType.PageFile);
        }
        [ManagementBind]
        public static ESM_PageFile Bind() {
            MemoryTraceLog.MethodStart(memory.MemType);
            try { 
                //監視スレッドが動いていない場合、スレッドを立てなおす
                memory.memoryMonitor.CorrectMonitorThread();
            } catch (RegistryAccessException e) {
                // The error is logged and binding continues, so a registry failure still returns
                // the object.
                MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
            }
            MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Trace, "memory.memoryMonitor.MonitorThreadRunning:{0}", memory.memoryMonitor.MonitorThreadRunning);
            if (!memory.memoryMonitor.MonitorThreadRunning){
                try {
                    ulong maxSize;
                    // The used size goes straight into the monitor's Size field; maxSize is only
                    // logged.
                    MemoryUsage.GetUsedMemorySize(memory.MemType, out memory.memoryMonitor.Size, out maxSize); 
                    MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Trace, "memory.memoryMonitor.Size:{0} maxSize:{1}", memory.memoryMonitor.Size, maxSize);
                } catch (ManagementException e) {
                    MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Error, "{0}", e.Message);
                } catch (NullReferenceException e) {
                    MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Error, "{0}\n {1}", e.Message, e.StackTrace);
                }
            }
            MemoryTraceLog.MethodEnd(memory.MemType);
            return memory;
        }
    }
}
