/*
 * Reads total and used sizes of physical memory, virtual memory or paging files from the WMI
 * Win32_OperatingSystem class. Results are cached per memory type in static arrays indexed by the
 * DeviceType value minus one, so a later WMI failure returns the last good values with success.
 * Until a memory type has had one successful read, a WMI failure writes a general event and
 * rethrows; after that, failures are only logged.
 */
using System;
using System.Management;
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;
namespace ESM.AS.Provider.Memory
{
    /// <summary>
    /// メモリー使用率を取得するクラスです。
    /// </summary>
    internal static class MemoryUsage
    {
        #region 変数メンバ

        /// <summary>
        /// 最初にWMIを使用してメモリー情報を取得する際は、
        /// WMIから情報が正常に取得できなかった場合に、例外を送出する
        /// </summary>
        static bool[] isFirstGet = new bool[] { true, true, true };

        /// <summary>
        /// WMIでの初回アクセスは起動から遅れる可能性があるため、
        /// キャッシュ用の値を持たせておき、WMIから情報が取得できなかった場合に使用する。
        /// </summary>
        static UInt64[] maxSizeCache = new UInt64[3];
        /// <summary>
        /// Both caches hold one slot per memory type and stay zero until that type's first
        /// successful read.
        /// </summary>
        static UInt64[] useSizeCache = new UInt64[3];
        #endregion

        #region メンバーメソッド
        /// <summary>
        /// メモリーの使用量を取得するメソッド
        /// </summary>
        /// <param name="memType">メモリー種別</param>
        /// <param name="memSize">使用量</param>
        /// <param name="maxSize">最大量</param>
        /// <returns>取得に成功したかの戻り値</returns>
        internal static bool GetUsedMemorySize(DeviceType memType, out ulong memSize, out ulong maxSize)
        {
            MemoryTraceLog.MethodStart(memType);
            maxSize = 0;
            memSize = 0;

            #region ERROR_CHECK
            // Only these three types map into the three-slot arrays; any other value returns false
            // with both outputs zero.
            if (memType != DeviceType.Physical &&
                memType != DeviceType.Virtual &&
                memType != DeviceType.PageFile
                )
            {
                MemoryTraceLog.MethodEnd(memType);
                return false;
            }
            #endregion ERROR_CHECK

            // The slot is the enum's numeric value minus one, so the three accepted types must
            // have values 1 to 3 for the length-3 arrays to be indexed in range.
            int memTypeInt = (int)memType - 1;

            ulong tmpMaxSize = 0;
            ulong tmpMemSize = 0;

            // Stays true unless a catch block runs, and decides whether the temporary values
            // replace the cache.
            bool succeedGetMetricValue = true;

            ManagementClass manageClass = null;
            ManagementObjectCollection operatingSystem = null;
            try
            {
                manageClass = new ManagementClass("Win32_OperatingSystem");
                operatingSystem = manageClass.GetInstances();
                MemoryTraceLog.OutputLog(memType, TraceLog.Trace, "Win32_OperatingSystem GetInstances Success");

                switch (memType)
                {
                    case DeviceType.Physical:
                        // メモリメトリック使用率取得
                        foreach (ManagementObject obj in operatingSystem)
                        {
                            // If several instances are returned, the last one's values win; if
                            // none are, both sizes stay 0 and are still cached as a success.
                            tmpMaxSize = (ulong)obj["TotalVisibleMemorySize"];
                            // Used size is total minus free; for example a total of 8000000 with
                            // 3000000 free gives 5000000.
                            tmpMemSize = tmpMaxSize - (ulong)obj["FreePhysicalMemory"];
                        }
                        break;
                    case DeviceType.Virtual:
                        foreach (ManagementObject obj in operatingSystem)
                        {
                            tmpMaxSize = (ulong)obj["TotalVirtualMemorySize"];
                            tmpMemSize = tmpMaxSize - (ulong)obj["FreeVirtualMemory"];
                        }
                        break;
                    case DeviceType.PageFile:
                        foreach (ManagementObject obj in operatingSystem)
                        {
                            // The same total-minus-free calculation, applied here to paging file
                            // space.
                            tmpMaxSize = (ulong)obj["SizeStoredInPagingFiles"];
                            tmpMemSize = tmpMaxSize - (ulong)obj["FreeSpaceInPagingFiles"];
                        }
                        break;
                }
            }
            catch (ManagementException mex)
            {
                MemoryTraceLog.OutputLog(memType, TraceLog.Error,
                    "Failed to access Win32_OperatingSystem. First:{0} ErrorCode:{1} {2}",
                    isFirstGet[memTypeInt], mex.ErrorCode, mex.Message);

                succeedGetMetricValue = false;

                // On the first read of this type there is no cached value to fall back on, so an
                // event is written and the exception is rethrown; the finally block still disposes
                // the WMI objects.
                if (isFirstGet[memTypeInt])
                {
                    MemoryAlert.WriteGeneralEvent(memType, "Memory information is not valid. Failed to WMI access.");
                    throw;
                }
            }
            catch (NullReferenceException e)
            {
                // A null property value makes the ulong unboxing cast throw
                // NullReferenceException, which is handled exactly like a WMI error.
                MemoryTraceLog.OutputLog(memType, TraceLog.Error,
                    "Failed to access Win32_OperatingSystem. First:{0} {1}\n {2}",
                    isFirstGet[memTypeInt], e.Message, e.StackTrace);

                succeedGetMetricValue = false;

                if (isFirstGet[memTypeInt])
                {
                    MemoryAlert.WriteGeneralEvent(memType, "Memory information is not valid. Failed to WMI access.");
                    throw;
                }
            }
            finally
            {
                // Disposal runs on success, on a handled failure and on a rethrow.
                if (operatingSystem != null)
                {
                    operatingSystem.Dispose();
                }
                if (manageClass != null)
                {
                    manageClass.Dispose();
                }
            }

            // Only a successful read refreshes the cache and clears the first-read flag, so later
            // failures for this type no longer throw.
            if (succeedGetMetricValue)
            {
                maxSizeCache[memTypeInt] = tmpMaxSize;
                useSizeCache[memTypeInt] = tmpMemSize;

                isFirstGet[memTypeInt] = false;
            }

            // Outputs always come from the cache: after a failure that follows an earlier success,
            // the previous values are returned.
            maxSize = maxSizeCache[memTypeInt];
            memSize = useSizeCache[memTypeInt];

            MemoryTraceLog.OutputLog(memType, TraceLog.Trace, "tmpMaxSize:{0} tmpMemSize:{1} maxSize:{2} memSize:{3}",
                tmpMaxSize, tmpMemSize, maxSize, memSize);

            MemoryTraceLog.MethodEnd(memType);
            // True covers both fresh and cached values; false comes only from an unsupported
            // memory type.
            return true;
        }
        #endregion
    }
}
