using ESM.AS.Common.TraceLog;
using ESM.AS.Common.EsmUtil;
using System;

namespace ESM.AS.Provider.Cpu
{
    /// <summary>
    /// The trace log of the processor monitor (TraceLogConfig "Processor", by default
    /// %EsmDir%\log\Processor.log).
    /// </summary>
    internal static class CpuTraceLog
    {
        /// <summary>
        /// The log; its settings come from TraceLogConfig when valid, else from the defaults.
        /// </summary>
        private static TraceLog cpuLog = InitializeCpuTraceLog("Processor", @"%EsmDir%\log\Processor.log", 3, 512000, 2);

        private static TraceLog InitializeCpuTraceLog(string logName, string logFilePath,
            int loglevel, uint maxlogsize, int generation)
        {
            TraceLogConfig traceLogConfig = new TraceLogConfig(logName);
            if (traceLogConfig.IsValid)
            {
                return new TraceLog(traceLogConfig.FilePath, traceLogConfig.LogLevel, traceLogConfig.MaxLogSize, traceLogConfig.Generation);
            }
            return new TraceLog(logFilePath, loglevel, maxlogsize, generation);
        }

        /// <summary>
        /// Writes one entry.
        /// </summary>
        /// <param name="errorLevel">The level of the entry.</param>
        /// <param name="message">The message, a format string when param is given.</param>
        /// <param name="param">The values of the format.</param>
        /// <returns>Whether the entry was written.</returns>
        internal static bool OutputLog(int errorLevel, string message, params object[] param)
        {
            return cpuLog.OutputLog(errorLevel, message, param);
        }

        /// <summary>
        /// Writes the start of a method.
        /// </summary>
        internal static bool MethodStart()
        {
            return OutputLog(TraceLog.Trace, "Start");
        }

        /// <summary>
        /// Writes the end of a method.
        /// </summary>
        internal static bool MethodEnd()
        {
            return OutputLog(TraceLog.Trace, "End");
        }
    }
}
