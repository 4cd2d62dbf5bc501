/*
 * Reads processor-time counters through PerformanceCounter and keeps the latest whole-number
 * percentages in Percent, indexed by CPU row and then by LoadType. Row 0 is always the "_Total"
 * instance. The other rows are either logical processors from the Processor category (Init) or
 * node,core instances from the Processor Information category (Init(cores)); the per-node counts
 * come from GetNumaCpuCores when IsSupportNuma holds. An Init must run before UpdatePercent, which
 * reads every row up to maxArray on each call. The InitWithRetry wrappers try their Init twice
 * before giving up.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ESM.AS.Common.TraceLog;
using ESM.AS.Common.Alert;

using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Cpu
{
    internal static class CpuPerfCount
    {
        /// <summary>
        /// Percent[row][(int)LoadType] holds the last reading truncated to an sbyte, or -1 after a
        /// counter error.
        /// </summary>
        internal static sbyte[][] Percent = null;
        private static PerformanceCounter[][] cpuPerfomance = null;
        /// <summary>
        /// Row count including the total row; Init(cores) replaces it with the sum of the node core
        /// counts plus one.
        /// </summary>
        private static int maxArray = Environment.ProcessorCount + 1;    // index 0 is used as total

        /// <summary>
        /// The attribute lets the catch blocks also receive corrupted-state exceptions such as
        /// access violations. Any exception from the first Init is traced and Init runs once more;
        /// a second failure writes an Error event and rethrows.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        internal static void InitWithRetry()
        {
            CpuTraceLog.MethodStart();
            bool retry = false;
            try
            {
                Init();
            }
            catch (Exception ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} ocuured. So, retry.  {1} {2} {3}", ex.GetType(), ex.Source, ex.Message, ex.StackTrace);
                retry = true;
            }

            if (retry)
            {
                try
                {
                    Init();
                }
                catch (Exception ex)
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "{0} ocuured twice. So, failed. {1} {2} {3}", ex.GetType(), ex.Source, ex.Message, ex.StackTrace);
                    CpuAlert.WriteGeneralEvent(EventLogEntryType.Error, "CPU loads are not monitored any more. Failed to initialize a performance counter.");
                    throw;
                }

            }
            CpuTraceLog.MethodEnd();
        }

        /// <summary>
        /// Same two-attempt pattern as InitWithRetry(), for the NUMA layout given in cores.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        internal static void InitWithRetry(int[] cores)
        {
            CpuTraceLog.MethodStart();
            bool retry = false;
            try
            {
                Init(cores);
            }
            catch (Exception ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0} ocuured. So, retry.  {1} {2} {3}", ex.GetType(), ex.Source, ex.Message, ex.StackTrace);
                retry = true;
            }

            if (retry)
            {
                try
                {
                    Init(cores);
                }
                catch (Exception ex)
                {
                    CpuTraceLog.OutputLog(TraceLog.Error, "{0} ocuured twice. So, failed. {1} {2} {3}", ex.GetType(), ex.Source, ex.Message, ex.StackTrace);
                    CpuAlert.WriteGeneralEvent(EventLogEntryType.Error, "CPU loads are not monitored any more. Failed to initialize a performance counter.");
                    throw;
                }

            }
            CpuTraceLog.MethodEnd();
        }

        /// <summary>
        /// Builds maxArray rows in the Processor category: with 4 processors and maxArray still at
        /// ProcessorCount + 1, that is 5 rows, with rows 1 to 4 reading instances "0" to "3". Both
        /// arrays are replaced, so earlier readings are dropped.
        /// </summary>
        internal static void Init()
        {
            CpuTraceLog.MethodStart();

            Percent = new sbyte[maxArray][];
            cpuPerfomance = new PerformanceCounter[maxArray][];
            for (uint i = 0; i < maxArray; i++)
            {
                Percent[i] = new sbyte[CpuLoad.loadTypeMax];
                cpuPerfomance[i] = new PerformanceCounter[CpuLoad.loadTypeMax];
                cpuPerfomance[i][(int)LoadType.Total] = new PerformanceCounter(@"Processor", @"% Processor Time", indexToCpuName(i));
                cpuPerfomance[i][(int)LoadType.Privileged] = new PerformanceCounter(@"Processor", @"% Privileged Time", indexToCpuName(i));
                cpuPerfomance[i][(int)LoadType.User] = new PerformanceCounter(@"Processor", @"% User Time", indexToCpuName(i));
            }

            CpuTraceLog.MethodEnd();
        }

        internal static void Init(int[] cores)
        {
            CpuTraceLog.MethodStart();

            // A null core list counts as empty and leaves only the total row.
            if (cores == null)
            {
                cores = new int[0];
            }

            maxArray = 0;
            int i = 0;

            // Example: cores {4, 4} gives maxArray 9; row 0 is _Total, rows 1 to 4 are instances
            // "0,0" to "0,3" and rows 5 to 8 are "1,0" to "1,3".
            for (i = 0; i < cores.Length; i++)
            {
                maxArray += cores[i];
            }
            maxArray += 1; // for "_Total" Index

            Percent = new sbyte[maxArray][];
            cpuPerfomance = new PerformanceCounter[maxArray][];

            // _Total
            int index = 0;
            Percent[index] = new sbyte[CpuLoad.loadTypeMax];
            cpuPerfomance[index] = new PerformanceCounter[CpuLoad.loadTypeMax];
            // The total row uses the "_Total" instance of Processor Information, not of the
            // Processor category used by Init().
            cpuPerfomance[index][(int)LoadType.Total] = new PerformanceCounter(@"Processor Information", @"% Processor Time", indexToCpuName(0));
            cpuPerfomance[index][(int)LoadType.Privileged] = new PerformanceCounter(@"Processor Information", @"% Privileged Time", indexToCpuName(0));
            cpuPerfomance[index][(int)LoadType.User] = new PerformanceCounter(@"Processor Information", @"% User Time", indexToCpuName(0));
            index++;

            for (i = 0; i < cores.Length; i++)
            {
                for (int j = 0; j < cores[i]; j++)
                {
                    Percent[index] = new sbyte[CpuLoad.loadTypeMax];
                    cpuPerfomance[index] = new PerformanceCounter[CpuLoad.loadTypeMax];
                    // Instance names join the node and core numbers, in invariant culture, with a
                    // comma.
                    string instance = i.ToString("d", CultureInfo.InvariantCulture) + "," + j.ToString("d", CultureInfo.InvariantCulture);
                    cpuPerfomance[index][(int)LoadType.Total] = new PerformanceCounter(@"Processor Information", @"% Processor Time", instance);
                    cpuPerfomance[index][(int)LoadType.Privileged] = new PerformanceCounter(@"Processor Information", @"% Privileged Time", instance);
                    cpuPerfomance[index][(int)LoadType.User] = new PerformanceCounter(@"Processor Information", @"% User Time", instance);
                    index++;
                }
            }

            CpuTraceLog.MethodEnd();
        }

        /// <summary>
        /// Reads the three counters for every row. The float from NextValue is cast to sbyte,
        /// dropping the fraction, so 37.9 becomes 37. On any of the listed exceptions every row is
        /// set to -1, rows already read during this call included.
        /// </summary>
        internal static void UpdatePercent()
        {
            try
            {
                for (uint i = 0; i < maxArray; i++)
                {
                    Percent[i][(int)LoadType.Total] = (sbyte)cpuPerfomance[i][(int)LoadType.Total].NextValue();
                    Percent[i][(int)LoadType.Privileged] = (sbyte)cpuPerfomance[i][(int)LoadType.Privileged].NextValue();
                    Percent[i][(int)LoadType.User] = (sbyte)cpuPerfomance[i][(int)LoadType.User].NextValue();
                    CpuTraceLog.OutputLog(TraceLog.Trace, "Percent[{0}]: {1}, {2}, {3}",
                        i, Percent[i][(int)LoadType.Total], Percent[i][(int)LoadType.Privileged], Percent[i][(int)LoadType.User]);
                }
            }
            catch (SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (ex is System.InvalidOperationException
                    || ex is System.ComponentModel.Win32Exception
                    || ex is PlatformNotSupportedException
                    || ex is UnauthorizedAccessException
                    || ex is OverflowException
                    )
                {
                    for (uint i = 0; i < maxArray; i++)
                    {
                        Percent[i][(int)LoadType.Total] = -1;
                        Percent[i][(int)LoadType.Privileged] = -1;
                        Percent[i][(int)LoadType.User] = -1;
                    }
                }
                else if (ex is NullReferenceException)
                {
                    // CpuPerfCount.Percent is not initialized.
                }
                else
                {
                    // not expected
                    throw;
                }
            }
        }

        /// <summary>
        /// Same reading and error handling as UpdatePercent() for one row; on the listed errors
        /// only that row becomes -1. An index past the arrays throws IndexOutOfRangeException,
        /// which is not in the list and is rethrown.
        /// </summary>
        internal static void UpdatePercent(uint index)
        {
            try
            {
                Percent[index][(int)LoadType.Total] = (sbyte)cpuPerfomance[index][(int)LoadType.Total].NextValue();
                Percent[index][(int)LoadType.Privileged] = (sbyte)cpuPerfomance[index][(int)LoadType.Privileged].NextValue();
                Percent[index][(int)LoadType.User] = (sbyte)cpuPerfomance[index][(int)LoadType.User].NextValue();
                CpuTraceLog.OutputLog(TraceLog.Trace, "Percent[{0}]: {1}, {2}, {3}",
                    index, Percent[index][(int)LoadType.Total], Percent[index][(int)LoadType.Privileged], Percent[index][(int)LoadType.User]);
            }
            catch (SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (ex is System.InvalidOperationException
                    || ex is System.ComponentModel.Win32Exception
                    || ex is PlatformNotSupportedException
                    || ex is UnauthorizedAccessException
                    || ex is OverflowException
                    )
                {
                    Percent[index][(int)LoadType.Total] = -1;
                    Percent[index][(int)LoadType.Privileged] = -1;
                    Percent[index][(int)LoadType.User] = -1;
                }
                else if (ex is NullReferenceException)
                {
                    // CpuPerfCount.Percent is not initialized.
                }
                else
                {
                    // not expected
                    throw;
                }
            }
        }        

        /// <summary>
        /// Row 0 maps to "_Total" and row n to processor n - 1, so row 1 is "0".
        /// </summary>
        internal static string indexToCpuName(uint index)
        {
            if (index == 0)
            {
                return "_Total";
            }
            else
            {
                return (index - 1).ToString("d", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Counts set bits by clearing the lowest one on each pass: 0xF0 becomes 0xE0, 0xC0, 0x80
        /// and then 0, giving 4.
        /// </summary>
        private static int BitCount(UInt64 value)
        {
            int count = 0;
            while (value != 0) 
            {
                value &= (value - 1);
                count++;
            }
            return count;
        }

        /// <summary>
        /// True only on a 64-bit OS whose version is at least 6.1: 6.0 gives false, 6.1 and 10.0
        /// give true.
        /// </summary>
        internal static bool IsSupportNuma()
        {
            int majorVersion = Environment.OSVersion.Version.Major;
            int minorVersion = Environment.OSVersion.Version.Minor;

            CpuTraceLog.OutputLog(TraceLog.Debug, "Major Version: {0}", majorVersion);
            CpuTraceLog.OutputLog(TraceLog.Debug, "Minor Version: {0}", minorVersion);

            bool isNumaSupport;

            if (majorVersion >= 7 || (majorVersion == 6 && minorVersion >= 1))
            {
                isNumaSupport = true;
                CpuTraceLog.OutputLog(TraceLog.Debug, "OS Version is bigger than 6.1");
            }
            else
            {
                isNumaSupport = false;
                CpuTraceLog.OutputLog(TraceLog.Debug, "OS Version is smaller than 6.1");
            }

            CpuTraceLog.OutputLog(TraceLog.Debug, "Is x64 OS: {0}", Environment.Is64BitOperatingSystem);

            if (isNumaSupport && Environment.Is64BitOperatingSystem)
            {
                CpuTraceLog.OutputLog(TraceLog.Debug, "Numa support on");
                return true;
            }

            CpuTraceLog.OutputLog(TraceLog.Debug, "Numa support off");
            return false;
        }

        /// <summary>
        /// Stores in cores how many processors each NUMA node has, counting the bits of the node's
        /// processor mask for every node from 0 to the highest. Highest node 1 with masks 0x0F and
        /// 0xF0 gives {4, 4}. When the first call fails, cores is empty; when a mask call fails,
        /// false is returned with later nodes left at 0.
        /// </summary>
        internal static bool GetNumaCpuCores(out int[] cores)
        {
            int highestNodeNumber = 0;
            bool ret = false;

            ret = NativeMethods.GetNumaHighestNodeNumber(out highestNodeNumber);
            if (ret == false)
            {
                int err = Marshal.GetLastWin32Error();
                CpuTraceLog.OutputLog(TraceLog.Error, "failed to GetNumaHighestNodeNumber: {0}", err);
                cores = new int[0];
                return false;
            }
            CpuTraceLog.OutputLog(TraceLog.Debug, "MaxNode: {0}", highestNodeNumber);
            cores = new int[highestNodeNumber + 1];

            for (ushort node = 0; node <= highestNodeNumber; node++)
            {
                NativeMethods.GROUP_AFFINITY mask;
                ret = NativeMethods.GetNumaNodeProcessorMaskEx(node, out mask);
                if (ret == false)
                {
                    int err = Marshal.GetLastWin32Error();
                    CpuTraceLog.OutputLog(TraceLog.Error, "failed to GetNumaNodeProcessorMaskEx: {0}", err);
                    return false;
                }
                CpuTraceLog.OutputLog(TraceLog.Debug, "mask: 0x{0}", mask.Mask.ToUInt64().ToString("X16", CultureInfo.InvariantCulture));
                // Mask is converted to UInt64 and only its set bits are counted.
                cores[node] = BitCount(mask.Mask.ToUInt64());
                CpuTraceLog.OutputLog(TraceLog.Debug, "Cores: {0}", cores[node]);
            }

            return true;
        }
    }
}
