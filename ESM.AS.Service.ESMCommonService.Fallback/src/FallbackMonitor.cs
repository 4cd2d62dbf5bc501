/*
 * Runs the CPU check and then the memory check, and folds their outcomes into a bit-flag result
 * that is 0 when both succeed. A failing CPU check does not stop the memory check.
 */
using System;
using System.Diagnostics;
using System.Security.Permissions;
using ESM.AS.Common;
using ESM.AS.Common.Alert;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	/// <summary>
	/// FallbackMonitorクラス
	/// </summary>
	[EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
	public class FallbackMonitor
	{

		#region 定数、カプセル化
		/// <summary>終了ステータス定義</summary>
		const uint FALLBACKCPU_FAILED = 0x00000001; //CPU起動失敗
		/// <summary>
		/// The flags combine with OR: a CPU failure alone gives 1, a memory failure alone gives 2,
		/// and both give 3.
		/// </summary>
		const uint FALLBACKMEMORY_FAILED = 0x00000002; //Memory起動失敗
		#endregion

		/// <summary>
		/// CPU・メモリのフォールバック監視を行う
		/// </summary>
		/// <returns>終了ステータス</returns>
		public uint Monitoring()
		{
			//戻り値
			uint ret = 0;

			//処理クラス
			CpuFallback cpu = null;
			MemoryFallback memory = null;
			Logs.LogInstance.OutputLog(TraceLog.Debug, "Fallback Monitoring start");
			try
			{
				//CPUFallback
				cpu = new CpuFallback();
				if (!cpu.CheckFallback())
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "I failed in CPU fallback watch processing.");
					ret |= FALLBACKCPU_FAILED;
				}
				else
				{
					Logs.LogInstance.OutputLog(TraceLog.Debug, "I succeeded in CPU fallback watch processing.");
				}				

				//MemoryFallback
				memory = new MemoryFallback();
				if (!memory.CheckFallback())
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "I failed in memory fallback watch processing.");
					ret |= FALLBACKMEMORY_FAILED;
				}
				else
				{
					Logs.LogInstance.OutputLog(TraceLog.Debug, "I succeeded in memory fallback watch processing.");
				}
			}
			catch

			{
				//ここに着てはいけない！
				Debug.Assert(false);
				// Exceptions are logged and rethrown unchanged; Debug.Assert fires only in debug
				// builds.
				Logs.LogInstance.OutputLog(TraceLog.Error, "Exception!");
				throw;
			}
			finally
			{
				cpu = null;
				memory = null;
				// This runs in finally, so it also runs when an exception is rethrown and then
				// shows the flags gathered so far.
				Logs.LogInstance.OutputLog(TraceLog.Debug, "Fallback Monitoring end RETURN=[{0}]", ret);
			}
			
			return ret;
		}
	}
}
