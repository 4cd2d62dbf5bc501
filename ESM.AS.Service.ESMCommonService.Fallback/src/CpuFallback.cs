/*
 * Checks each SMBIOS type 4 entry that SmbiosType4 reports and raises a CPU fallback alert through
 * the shared FallbackBase reporting path for each entry that IsFallback flags. CheckFallback first
 * confirms that esmsswmi.dll is present, then passes a new SmbiosType4 to CheckSmbiosData.
 * CheckSmbiosData walks the entries by index and builds the per-CPU alert text and the status
 * dump. Alert texts come from the static AlertEventTable that FallbackBase loads. A false result
 * means a step failed, but alerts already sent for earlier entries remain sent.
 */
using System;
using System.Text;
using ESM.AS.Common;
using ESM.AS.Common.TraceLog;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.Alert;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	#region CPUフォールバッククラス
	/// <summary>
	/// CPUのフォールバック確認と異常の通知を行うクラス
	/// </summary>
	public class CpuFallback : FallbackBase
	{
		#region 定数、カプセル化
		/// <summary>CPU用テキスト定義</summary>
		protected const string ALERT_TYPE = @"CPU"; //アラートタイプ
		/// <summary>
		/// This must match the Key element of an Event in the alert XML. If the key is absent, the
		/// table lookup in CheckSmbiosData throws KeyNotFoundException, and none of that method's
		/// catch clauses handles it.
		/// </summary>
		protected const string ALERT_KEY_WARNING_FALLBACK = @"CpuFallbackWarning"; //アラートキー名
		#endregion

		#region
		/// <summary>
		/// フォールバックしていないか確認する
		/// </summary>
		/// <returns>終了ステータス</returns>
		public bool CheckFallback()
		{
			//戻り値
			bool ret = true;

			//事前処理
			try
			{
				//esmsswmi.dll存在チェック
				if (!this.IsExistWmiDll())
				{
					// This returns before any SMBIOS access, so a missing DLL yields false and
					// sends no alerts.
					Logs.LogInstance.OutputLog(TraceLog.Error, "esmsswmi.dll doesn't exist.");
					return false;
				}
			}
			catch (PlatformNotSupportedException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "PlatformNotSupportedException. {0}", ex.Message);
				return false;
			}
			catch (System.ArgumentNullException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "ArgumentNullException. {0}", ex.Message);
				return false;
			}
			catch (FormatException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "FormatException. {0}", ex.Message);
				return false;
			}
			catch (ArgumentOutOfRangeException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "ArgumentOutOfRangeException. {0}", ex.Message);
				return false;
			}

			//SmbiosType4の作成
			SmbiosType4 cpuInfo = new SmbiosType4();

			//SmbiosType4の処理
			ret = this.CheckSmbiosData(cpuInfo);

			return ret;
		}
		#endregion

		#region Smbiosのタイプ毎の処理群
		/// <summary>
		/// Smbiosのタイプ4の確認処理
		/// </summary>
		/// <param name="smbios4">[in] SmbiosType4のインスタンス</param>
		/// <returns>終了ステータス</returns>
		private bool CheckSmbiosData(SmbiosType4 smbios4)
		{
			// This starts true and is only ever set to false, so a failure at one entry does not
			// undo alerts reported for earlier entries.
			bool ret = true;

			//フォールバック通知イベント用MAKEストリング
			string[] values = new string[1];

			//通知で渡すデータ
			byte[] data = null;

			//SMBIOSのタイプ4の個数を保持
			ushort smbios4num = 0;

			//繰り返し用
			int index = -1;

			//通知情報
			AlertEvent alertObj = null;

			// Inside the loop, CPU numbers are one-based, so index 0 is reported as "1". The
			// status is cast to short, so the dump is two bytes in machine byte order.
			// Convert.ToByte throws OverflowException once index passes 255, and the
			// OverflowException clause below handles it.
			try
			{
				//タイプ4の個数を取得する
				smbios4num = smbios4.GetSmbiosCount();
				// A zero count marks the run as failed without throwing, and the loop below then
				// does not run.
				if (smbios4num == 0)
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "SMBIOS count 0.");
					ret = false;
				}

				//タイプ4の数だけ繰り返す
				for (index = 0; index < smbios4num; index++)
				{
					//SMBIOSとして入力するバイト列を指定する
					smbios4.Add(Convert.ToByte(index));
					//1つのtype4に対して処理
					if (!smbios4.GetSmbiosData(index))
					{
						// The first entry that cannot be read ends the loop, so later CPUs are not
						// checked.
						Logs.LogInstance.OutputLog(TraceLog.Error, "SMBIOS get failed index [{0}].", index);
						ret = false;
						break;
					}

					//フォールバックを確認する
					if (smbios4.IsFallback(index))
					{
						//エラー情報取得
						alertObj = AlertEventTable[ALERT_KEY_WARNING_FALLBACK];

						//MAKE文字列はここで作る
						values[0] = (index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);//CPU番号

						//ステータス値
						data = BitConverter.GetBytes((short)smbios4.GetStatus(index));

						//CPUフォールバック状態
						base.ReportEvent(alertObj, ALERT_TYPE, ESMKIND, data, values);
					}
				}
			}
			catch (ArgumentOutOfRangeException ex)
			{
				// Each clause logs the index it reached. An index of -1 means the failure came
				// from GetSmbiosCount, before the loop started.
				Logs.LogInstance.OutputLog(TraceLog.Error, "ArgumentOutOfRangeException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (ArgumentNullException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "ArgumentNullException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (System.Text.EncoderFallbackException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "EncoderFallbackException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (System.Text.DecoderFallbackException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "DecoderFallbackException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (OverflowException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "OverflowException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (OutOfMemoryException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "OutOfMemoryException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (MissingMethodException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "MissingMethodException. index {0} {1}", index, ex.Message);
				ret = false;
			}
			catch (ArgumentException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "ArgumentException. index {0} {1}", index, ex.Message);
				ret = false;
			}

			return ret;
		}
		#endregion
	}
	#endregion
}
