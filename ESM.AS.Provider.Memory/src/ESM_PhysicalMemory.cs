/*
 * Exposes physical-memory usage to WMI as a singleton. The type's static constructor creates the
 * only instance and gives it a MemoryMonitor for the physical device type. It also starts the
 * monitor's prefetchWmiGinfo method on a background thread. Bind always hands back that instance.
 * Before returning, Bind asks the monitor to correct its thread, and it refreshes Size directly
 * through MemoryUsage whenever MonitorThreadRunning is false. It logs registry, WMI and
 * null-reference failures and does not throw them.
 */
using System;
using System.Management;
using System.Management.Instrumentation;
using System.Threading;
using ESM.AS.Provider.Monitor;
using TraceLog = ESM.AS.Common.TraceLog;

namespace ESM.AS.Provider.Memory {
    /// <summary>
    /// Exposes the usage of the operating system's physical memory as a WMI singleton.
    /// </summary>
    [ManagementEntity(Singleton = true)]
    public sealed class ESM_PhysicalMemory : ESM_Memory { 
        /// <summary>
        /// This is the single instance; WMI binding never creates another.
        /// </summary>
        private static ESM_PhysicalMemory memory;

        static ESM_PhysicalMemory() {
            MemoryTraceLog.MethodStart(DeviceType.Physical);
            memory = new ESM_PhysicalMemory();
            memory.MemType = DeviceType.Physical;
            // The monitor takes MemType, so the type must be assigned before this line.
            memory.memoryMonitor = new MemoryMonitor(memory.MemType);
            // Thread.Start returns at once; prefetching proceeds alongside the first bind
            // requests.
            Thread thread = new Thread(memory.memoryMonitor.prefetchWmiGinfo);
            thread.Start();
            MemoryTraceLog.MethodEnd(DeviceType.Physical);
        }
        [ManagementBind]
        public static ESM_PhysicalMemory Bind() {
            MemoryTraceLog.MethodStart(memory.MemType);
            try { 
                //監視スレッドが動いていない場合、スレッドを立てなおす
                memory.memoryMonitor.CorrectMonitorThread();
            } catch (RegistryAccessException e) {
                // Only logged; control falls through to the running-thread check below.
                MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
            }
            MemoryTraceLog.OutputLog(memory.MemType, TraceLog.TraceLog.Trace, "memory.memoryMonitor.MonitorThreadRunning:{0}", memory.memoryMonitor.MonitorThreadRunning);
            if (!memory.memoryMonitor.MonitorThreadRunning){
                try {
                    ulong maxSize;
                    // This fallback runs only when no monitor thread is running and fills Size in
                    // place; maxSize is used for the trace alone.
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
