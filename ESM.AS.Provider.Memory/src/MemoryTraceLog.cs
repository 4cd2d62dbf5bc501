/*
 * Routes trace output for the three memory types to three separate TraceLog instances, each built
 * once when the class's static fields are initialised. InitializeMemoryTraceLog prefers the
 * settings from a TraceLogConfig looked up by log name and falls back to the given default path,
 * level, size and generation when that configuration is not valid. OutputLog picks the instance by
 * DeviceType and forwards the message and format arguments. MethodStart and MethodEnd are
 * shorthands that write "Start" and "End" at Trace level.
 */
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;
using ESM.AS.Common.EsmUtil;
using System;

namespace ESM.AS.Provider.Memory
{
    /// <summary>
    /// メモリー関連のトレースログを担当するクラス
    /// </summary>
    static class MemoryTraceLog
    {
        #region 変数メンバ

        /// <summary>メモリトレースログ出力のオブジェクト</summary>
        private static TraceLog physicalMemoryLog =
            InitializeMemoryTraceLog(
                "PhysicalMemory",
                @"%EsmDir%\\log\\PhysicalMemory.log",
                3,
                512000,
                2);

        /// <summary>
        /// The virtual memory and page file logs use the same default level, size and generation as
        /// the physical log and differ only in name and file path.
        /// </summary>
        private static TraceLog virtualMemoryLog =
            InitializeMemoryTraceLog(
                "VirtualMemory",
                @"%EsmDir%\\log\\VirtualMemory.log",
                3,
                512000,
                2);

        private static TraceLog pageFileLog =
            InitializeMemoryTraceLog(
                "PageFile",
                @"%EsmDir%\\log\\PageFile.log",
                3,
                512000,
                2);

        #endregion

        #region メソッド
        /// <summary>
        /// Any exception from TraceLogConfig or TraceLog is rethrown unchanged; because this runs
        /// inside static field initialisers, such a failure makes the first use of MemoryTraceLog
        /// fail with a type initialisation error.
        /// </summary>
        private static TraceLog InitializeMemoryTraceLog(string logName, string logFilePath,
            int loglevel, uint maxlogsize, int generation)
        {
            TraceLog memoryLog = null;
            TraceLogConfig traceLogConfig = null;

            try
            {
                // ログ作成(環境変数 or Default)
                traceLogConfig = new TraceLogConfig(logName);
                // IsValid alone picks the source: for example, an invalid configuration for
                // "PageFile" yields a log at the default PageFile.log path with level 3, maximum
                // size 512000 and 2 generations.
                if (traceLogConfig.IsValid)
                {
                    // 環境変数ファイルを利用
                    memoryLog = new TraceLog(
                        traceLogConfig.FilePath,
                        traceLogConfig.LogLevel,
                        traceLogConfig.MaxLogSize,
                        traceLogConfig.Generation);
                }
                else
                {
                    // Default値を利用
                    memoryLog = new TraceLog(
                        logFilePath,
                        loglevel,
                        maxlogsize,
                        generation);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                traceLogConfig = null;
            }
            return memoryLog;
        }
        /// <summary>
        /// TraceLogオブジェクトに出力を依頼する
        /// </summary>
        /// <param name="memType">メモリータイプ</param>
        /// <param name="errorLevel">エラー詳細レベル</param>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="param">引数</param>
        /// <returns>出力の成否</returns>
        internal static bool OutputLog(DeviceType memType, int errorLevel, string message,
            params object[] param)
        {
            bool isSuccess = false;
            TraceLog memoryLog = null;

            switch (memType)
            {
                case DeviceType.Physical:
                    memoryLog = physicalMemoryLog;
                    break;
                case DeviceType.Virtual:
                    memoryLog = virtualMemoryLog;
                    break;
                case DeviceType.PageFile:
                    memoryLog = pageFileLog;
                    break;
                default:
                    break;
            }

            // Any DeviceType other than Physical, Virtual or PageFile leaves memoryLog null, so
            // nothing is written and false is returned instead of throwing.
            if (memoryLog == null)
            {
                return false;
            }

            try
            {
                // ログ出力
                isSuccess = memoryLog.OutputLog(errorLevel, message, param);
            }
            catch
            {
                throw;
            }
            finally
            {
                memoryLog = null;
            }
            return isSuccess;
        }

        /// <summary>
        /// メソッド開始ログを出力する
        /// </summary>
        /// <param name="memType">メモリー種別</param>
        internal static bool MethodStart(DeviceType memType)
        {
            return OutputLog(memType, TraceLog.Trace, "Start");
        }

        /// <summary>
        /// メソッド終了ログを出力する
        /// </summary>
        /// <param name="memType">メモリー種別</param>
        internal static bool MethodEnd(DeviceType memType)
        {
            return OutputLog(memType, TraceLog.Trace, "End");
        }
        #endregion
    }
}
