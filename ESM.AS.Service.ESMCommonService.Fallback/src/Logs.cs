/*
 * Provides one lazily created TraceLog for the whole component. It is configured from the
 * FallbackMonitor settings when TraceLogConfig reports them valid, and otherwise from the
 * constants below.
 */
using ESM.AS.Common.TraceLog;
using ESM.AS.Common.EsmUtil;

using System;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	/// <summary>
	/// Logファイル用クラス
	/// </summary>
	internal static class Logs
	{						
		/// <summary>
		/// トレースログのスレッディング安全であることの保証は無い。
		/// </summary>
		static TraceLog logObj;

		internal static TraceLog LogInstance
		{
			get 
			{
				if (logObj == null)
				{
					TraceLogConfig cfg = new TraceLogConfig(TRAGE_LOG_REGISTRY_PATH);
					if (cfg.IsValid)
						logObj = new TraceLog(cfg.FilePath, cfg.LogLevel, cfg.MaxLogSize, cfg.Generation);
					else
						logObj = new TraceLog(System.Environment.ExpandEnvironmentVariables(TRAGE_LOG_FILE_PATH), TRAGE_LOG_LOGLEVEL, TRAGE_LOG_MAXLOGSIZE, TRAGE_LOG_GENERATION);
				}
				return logObj;
			}
		}

		/// <summary>
		/// 環境設定キー構成親パス
		/// </summary>
		const string TRAGE_LOG_REGISTRY_PATH = @"FallbackMonitor";
		const string TRAGE_LOG_FILE_PATH = @"%EsmDir%\log\FallbackMonitor.log";		//出力するログファイルパス
		const int TRAGE_LOG_LOGLEVEL = 3;		//ログ出力レベル
		const int TRAGE_LOG_GENERATION = 2;		//世代数
		const uint TRAGE_LOG_MAXLOGSIZE = 512000;	//１ファイルサイズ(byte)
	}
}
