/*
 * Tracks the usage state of one memory type and raises alerts when usage crosses configured
 * thresholds. Each instance owns a StateMachine created in the constructor. UpdateAndAlert copies
 * the four threshold values under a lock on the shared MonitorThreshold object, gives the current
 * usage and that copy to StateMachine.DecideNext, and forwards any resulting alert to
 * MemoryAlert.SendUsageAlert. Status reads the state machine's current status and writes a trace
 * entry on each read.
 */
using System;
using ESM.AS.Common.TraceLog;
using ESM.AS.Provider.Monitor;

namespace ESM.AS.Provider.Memory
{
    /// <summary>
    /// メモリー関連の状態を示すクラス
    /// </summary>
    internal class MemoryStatus
    {
        #region 変数メンバ
        /// <summary>ステータス遷移判定オブジェクト</summary>
        StateMachine stateMachine;

        /// <summary>メモリー種別</summary>
        private DeviceType MemType;
        #endregion

        #region プロパティ
        /// <summary>
        /// 状態
        /// </summary>
        internal DeviceStatus Status
        {
            get 
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "get Status");
                return stateMachine.Status;
            }
        }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// メモリー種別を指定する
        /// </summary>
        /// <param name="memType">メモリータイプ</param>
        internal MemoryStatus(DeviceType memType)
        {
            MemoryTraceLog.MethodStart(memType);
            MemType = memType;
            stateMachine = new StateMachine();
            MemoryTraceLog.MethodEnd(MemType);
        }

        /// <summary>
        /// アラート発行
        /// </summary>
        /// <param name="nowSize">現在の使用量</param>
        /// <param name="monitorThreshold">警告閾値とFatal閾値が入ったオブジェクト</param>
        /// <param name="mode">アラート出力モード</param>
        internal void UpdateAndAlert(ulong nowSize, MonitorThreshold monitorThreshold, AlertMode mode)
        {
            MemoryTraceLog.MethodStart(MemType);

            long[] thresholds;
            // The four values are copied in one locked read, and the order Fatal, FatalRecover,
            // Warning, WarningRecover is the order DecideNext and SendUsageAlert receive.
            lock (monitorThreshold)
            {
                thresholds = new long[]{
                    monitorThreshold.Fatal,
                    monitorThreshold.FatalRecover,
                    monitorThreshold.Warning,
                    monitorThreshold.WarningRecover
                };
            }

            // A Fatal threshold of -1 skips state evaluation entirely, so the state machine and
            // Status stay unchanged; this return also leaves without writing the End trace entry.
            if (thresholds[0] == -1)
            {
                return;
            }

            DeviceStatus status;
            Alert alert;
            // The usage is cast to Int64 to compare with the signed threshold values; DecideNext
            // reports both the new status and the alert to raise, if any.
            stateMachine.DecideNext((Int64)nowSize, thresholds, out status, out alert);

            // Only a state change that produces an alert reaches SendUsageAlert, which also
            // receives the same threshold copy used for the decision.
            if (alert != Alert.None)
            {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "nowSize:{0}", nowSize);
                MemoryAlert.SendUsageAlert(alert, mode, MemType, nowSize, thresholds);
            }

            MemoryTraceLog.MethodEnd(MemType);
        }

    }
}
