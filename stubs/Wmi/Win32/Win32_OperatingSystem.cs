// Stands in for WMI's Win32_OperatingSystem: the memory figures, in KB, from /proc/meminfo at each query.
using System;
using System.Collections.Generic;
using System.IO;

namespace Wmi.Win32
{
    /// <summary>
    /// A Win32 class of the host: a static class in namespace Wmi.Win32 named as the WMI class, whose public static
    /// Instances() computes every instance; an optional static string[] Keys names the key properties (none: Class=@).
    /// </summary>
    internal static class Win32_OperatingSystem
    {
        public static IEnumerable<Dictionary<string, object>> Instances()
        {
            Dictionary<string, ulong> kb = new Dictionary<string, ulong>();
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                kb[parts[0]] = ulong.Parse(parts[1]);
            }
            ulong freePhysical = kb.ContainsKey("MemAvailable") ? kb["MemAvailable"] : kb["MemFree"];
            Dictionary<string, object> os = new Dictionary<string, object>();
            os["TotalVisibleMemorySize"] = kb["MemTotal"];
            os["FreePhysicalMemory"] = freePhysical;
            os["SizeStoredInPagingFiles"] = kb["SwapTotal"];
            os["FreeSpaceInPagingFiles"] = kb["SwapFree"];
            os["TotalVirtualMemorySize"] = kb["MemTotal"] + kb["SwapTotal"];
            os["FreeVirtualMemory"] = freePhysical + kb["SwapFree"];
            yield return os;
        }
    }
}
