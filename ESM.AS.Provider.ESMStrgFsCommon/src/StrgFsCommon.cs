using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using ESM.AS.Common.Alert;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Provider.ESMStrgFsCommon
{
    /// <summary>
    /// Functions shared by the file-system and storage providers: trace logs, the service mode,
    /// named shared memory and alert reporting.
    /// </summary>
    public static class StrgFsCommon
    {
        /*********************************************************************/
        /*  Value                                                            */
        /*********************************************************************/
        //Modules (ESMStrgFsTraceLog argument)
        public const int MODULE_FS = 1;
        public const int MODULE_STRG = 2;

        //Log names under HKLM\SOFTWARE\CALTETIX\ESMAgent\Log and default files, by module
        private static readonly string[] logNames = { null, "FileSystem", "Storage" };
        private static readonly string[] logPaths = { null, @"%EsmDir%\log\FileSystem.log", @"%EsmDir%\log\Storage.log" };
        private static readonly TraceLog[] logs = new TraceLog[3];

        //Callers in this namespace write to the storage log, all others to the file-system log
        private const string STRG_NAMESPACE = "ESM.AS.Provider.ESMStorageProvider";

        //Reporting
        private const string ESM_KIND = "ESM/SM";
        private const string WMI_GINFO_PATH = "root/ESMPRO/AS:ESM_GeneralInformation=@";

        /*********************************************************************/
        /*  Name : ESMStrgFsTraceLog                                         */
        /*  Detail : (Re)loads the trace log settings of a module            */
        /*  Arg  : module 1:file system 2:storage                            */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMStrgFsTraceLog(int module)
        {
            TraceLogConfig config = null;

            try
            {
                config = new TraceLogConfig(logNames[module]);
            }
            catch (SystemException)
            {
                // An unreadable registry gives the default log.
            }

            if (config != null && config.IsValid)
            {
                logs[module] = new TraceLog(config.FilePath, config.LogLevel, config.MaxLogSize, config.Generation);
            }
            else
            {
                logs[module] = new TraceLog(logPaths[module], TraceLog.Information, 512000, 2);
            }
        }

        /// <summary>
        /// Debug log of the calling provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ESMStrgFsOutputDebugLog(params string[] msg)
        {
            OutputLog(TraceLog.Debug, msg);
        }

        /// <summary>
        /// Information log of the calling provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ESMStrgFsOutputInfoLog(params string[] msg)
        {
            OutputLog(TraceLog.Information, msg);
        }

        /// <summary>
        /// Warning log of the calling provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ESMStrgFsOutputWarningLog(params string[] msg)
        {
            OutputLog(TraceLog.Warning, msg);
        }

        /// <summary>
        /// Error log of the calling provider.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ESMStrgFsOutputErrorLog(params string[] msg)
        {
            OutputLog(TraceLog.Error, msg);
        }

        /// <summary>
        /// Writes the message with the calling method's name to the log of the caller's module,
        /// loading that log on first use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OutputLog(int level, string[] msg)
        {
            // Frame 0 is this method, 1 the public log method, 2 its caller (the first frame
            // outside this class).
            MethodBase caller = null;
            for (int frame = 2; caller == null || caller.DeclaringType == typeof(StrgFsCommon); frame++)
            {
                caller = new StackFrame(frame, false).GetMethod();
                if (caller == null)
                {
                    break;
                }
            }
            int module = (caller != null && caller.DeclaringType != null && caller.DeclaringType.Namespace == STRG_NAMESPACE) ? MODULE_STRG : MODULE_FS;

            if (logs[module] == null)
            {
                ESMStrgFsTraceLog(module);
            }

            logs[module].OutputLog(level, (caller != null ? caller.Name + " " : "") + string.Join(" ", msg));
        }

        /*********************************************************************/
        /*  Name : ESMStrgFsGetServiceMode                                   */
        /*  Detail : Whether the agent is installed in service mode          */
        /*  Arg  :                                                           */
        /*  Ret  : bool (false also when it cannot be read)                  */
        /*********************************************************************/
        public static bool ESMStrgFsGetServiceMode()
        {
            try
            {
                ManagementObject ginfo = new ManagementObject(WMI_GINFO_PATH);
                return Convert.ToBoolean(ginfo["InstalledServiceMode"], CultureInfo.InvariantCulture);
            }
            catch (SystemException e)
            {
                ESMStrgFsOutputErrorLog("Failed to get InstalledServiceMode. " + e.GetType().FullName + ":" + e.Message);
                return false;
            }
        }

        /*********************************************************************/
        /*  Name : ESMStrgFsCFMAP                                            */
        /*  Detail : Creates (or opens) a named shared memory section        */
        /*  Arg  : hMap:mapping handle, size:bytes, name:section name        */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMStrgFsCFMAP(out IntPtr hMap, int size, string name)
        {
            hMap = StrgFsWin32.CreateFileMapping(StrgFsWin32.INVALID_HANDLE_VALUE, IntPtr.Zero, StrgFsWin32.PAGE_READWRITE, 0, (uint)size, name);
            if (hMap == IntPtr.Zero)
            {
                throw new Win32Exception((int)StrgFsWin32.GetLastError(), "Failure CreateFileMapping[" + name + "]");
            }
        }

        /*********************************************************************/
        /*  Name : ESMStrgFsMAPFOBJ                                          */
        /*  Detail : Maps a view of a shared memory section                  */
        /*  Arg  : view:mapped address, hMap:mapping handle, size:bytes      */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMStrgFsMAPFOBJ(out IntPtr view, IntPtr hMap, int size)
        {
            view = StrgFsWin32.MapViewOfFile(hMap, StrgFsWin32.FILE_MAP_ALL_ACCESS, 0, 0, new UIntPtr((uint)size));
            if (view == IntPtr.Zero)
            {
                throw new Win32Exception((int)StrgFsWin32.GetLastError(), "Failure MapViewOfFile");
            }
        }

        /*********************************************************************/
        /*  Name : ESMStrgFsReporting                                        */
        /*  Detail : Raises an alert; a failed report is only logged         */
        /*  Arg  : trap name, event ID, source, alert type, texts, values,   */
        /*         all:true reports to every target, false to the event log  */
        /*  Ret  : void                                                      */
        /*********************************************************************/
        public static void ESMStrgFsReporting(string trapName, uint eventId, string eventSource, string alertType,
            string detailInfo, string dealMethod, object[] values, bool all)
        {
            Alert alert = new Alert(trapName, eventId, eventSource, alertType, ESM_KIND, DateTime.Now, detailInfo, dealMethod, null, values);

            bool result = all ? alert.ReportEvent(true, true, true) : alert.ReportEvent(false, false, true);
            if (!result)
            {
                ESMStrgFsOutputErrorLog("Failure ReportEvent ErrorCode[0x" + alert.ErrorCode.ToString("x") + "] EventID[0x" + eventId.ToString("X8") + "] " + trapName);
            }
        }
    }
}
