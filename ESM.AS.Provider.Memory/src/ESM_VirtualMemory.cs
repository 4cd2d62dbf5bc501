/*
 * Exposes virtual memory usage as a singleton WMI management entity. The static constructor builds
 * the one shared instance and its monitor, then starts a background thread that prefetches WMI
 * information. Bind hands back that same instance each time and reads the used size itself only
 * when the monitor thread is not running.
 */
using System;
using System.Management.Instrumentation;
using ESM.AS.Provider.Monitor;
using ESM.AS.Common.TraceLog;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace ESM.AS.Provider.Memory {

	//virtual memory class
	
	[ManagementEntity(Singleton = true)]
    	public sealed class ESM_VirtualMemory : ESM_Memory {
		static private ESM_VirtualMemory memory;

		/// <summary>
		/// Runs once before the first access to Bind, so the instance, its type and its monitor all
		/// exist before any binding. MemType is set first because the monitor is built from it.
		/// </summary>
		static ESM_VirtualMemory() {
			MemoryTraceLog.MethodStart(DeviceType.Virtual);

			memory = new ESM_VirtualMemory();
			memory.MemType = DeviceType.Virtual;
			memory.memoryMonitor = new MemoryMonitor(memory.MemType);

			// The prefetch runs on its own thread, so the type initializer returns without waiting
			// for it.
			Thread thread = new Thread(new ThreadStart(memory.memoryMonitor.prefetchWmiGinfo));
			thread.Start();
			MemoryTraceLog.MethodEnd(DeviceType.Virtual);
		}

        [ManagementBind]
        public static ESM_VirtualMemory Bind() {
			MemoryTraceLog.MethodStart(memory.MemType);

			try {
				memory.memoryMonitor.CorrectMonitorThread();
			}
			catch (RegistryAccessException e) {
				MemoryTraceLog.OutputLog(memory.MemType, TraceLog.Error, "{0} {1} {2}", e.Message, e.InnerException.GetType(), e.InnerException.Message);
			}
			MemoryTraceLog.OutputLog(memory.MemType, TraceLog.Trace, "memory.memoryMonitor.MonitorThreadRunning:{0}", memory.memoryMonitor.MonitorThreadRunning);

			// When no monitor thread is keeping Size current, the size is read on this call.
			// Failures are only logged, and the instance is still returned.
			if (memory.memoryMonitor.MonitorThreadRunning == false) {
				//update memory info
				try {

					ulong maxSize;
					MemoryUsage.GetUsedMemorySize(memory.MemType, out memory.memoryMonitor.Size, out maxSize);
					MemoryTraceLog.OutputLog(memory.MemType, TraceLog.Trace, "memory.memoryMonitor.Size:{0} maxSize:{1}", memory.memoryMonitor.Size, maxSize);
				}
				catch (ManagementException exception) {
					MemoryTraceLog.OutputLog(memory.MemType, TraceLog.Error, "{0}", exception.Message);
				}
				catch (NullReferenceException nullexception){
					MemoryTraceLog.OutputLog(memory.MemType, TraceLog.Error, "{0}\n {1}", nullexception.Message, nullexception.StackTrace);
				}

			}
			return memory;
		
		}
	}//end class
}//end namespace
