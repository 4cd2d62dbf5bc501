/*
 * Checks each SMBIOS type 17 entry that SmbiosType17 reports and raises a memory fallback alert
 * for each entry that IsFallback flags, following the same steps as the CPU check. CheckFallback
 * confirms that esmsswmi.dll is present, then passes a new SmbiosType17 to CheckSmbiosData.
 * CheckSmbiosData reads entries by index, builds two alert strings and a dump from each entry's
 * memory error information handle, and reports through FallbackBase.
 */
using System;
using System.Text;
using ESM.AS.Common;
using ESM.AS.Common.TraceLog;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.Alert;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	#region Memoryフォールバッククラス
	/// <summary>
	/// フォールバック処理と異常の通知を行うクラス
	/// </summary>
	public class MemoryFallback : FallbackBase
	{
		#region 定数、カプセル化
		/// <summary>Memory用テキスト定義</summary>
		protected const string ALERT_TYPE = @"Memory"; //アラートタイプ
		/// <summary>
		/// If the table has no entry for this key, the lookup throws KeyNotFoundException, which
		/// the catch clauses in CheckSmbiosData do not handle.
		/// </summary>
		protected const string ALERT_KEY_WARNING_FALLBACK = @"MemoryFallbackWarning"; //アラートキー名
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
					// This returns before touching SMBIOS, so no alerts are sent.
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

			//全ての情報空間を作る
			SmbiosType17 memInfoSps;

			//SmbiosType17の作成
			memInfoSps = new SmbiosType17();

			//SmbiosType17の処理
			ret = this.CheckSmbiosData(memInfoSps);
						
			return ret;
		}
		#endregion

		#region Smbiosのタイプ毎の処理群
		/// <summary>
		/// Smbiosのタイプ17の確認処理
		/// </summary>
		/// <param name="smbios17">[in] SmbiosType17のインスタンス</param>
		/// <returns>終了ステータス</returns>
		private bool CheckSmbiosData(SmbiosType17 smbios17)
		{
			// This is only ever set to false, so alerts sent for earlier entries remain even when
			// a later step fails.
			bool ret = true;

			//フォールバック通知イベント用MAKEストリング
			string[] values = new string[2];

			//通知で渡すデータ
			byte[] data = null;

			//SMBIOSのタイプ17の個数を保持
			ushort smbios17num = 0;

			//繰り返し用
			int index = -1;

			//通知情報
			AlertEvent alertObj = null;

			// Inside the loop, values[0] holds the bank locator string and values[1] the one-based
			// index, so the third entry is reported as "3". The dump is BitConverter's byte form
			// of the error information handle. Convert.ToByte throws OverflowException once index
			// passes 255.
			try
			{
				//SMBIOSのタイプ17の個数を取得する
				smbios17num = smbios17.GetSmbiosCount();
				// A zero count marks failure without throwing, and the loop then does not run.
				if (smbios17num == 0)
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "SMBIOS count 0.");
					ret = false;
				}

				//タイプ17の数だけ繰り返す
				for (index = 0; index < smbios17num; index++)
				{
					//SMBIOSとして入力するバイト列を指定する
					smbios17.Add(Convert.ToByte(index));
					//1つのtype17に対して処理
					if (!smbios17.GetSmbiosData(index))
					{
						// This ends the scan at the first unreadable entry, leaving later entries
						// unchecked.
						Logs.LogInstance.OutputLog(TraceLog.Error, "SMBIOS get failed index [{0}].", index);
						ret = false;
						break;
					}

					//フォールバックを確認する
					if (smbios17.IsFallback(index))
					{
						//エラー情報取得
						alertObj = AlertEventTable[ALERT_KEY_WARNING_FALLBACK];

						//2つのMAKE文字列はここで作る
						values[0] = smbios17.GetBankLocator(index);//Bank Locator
						// The two-element array is reused, and both slots are overwritten for each
						// flagged entry.
						values[1] = (index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);//channel

						//メモリエラー情報ハンドル値
						data = BitConverter.GetBytes(smbios17.GetMemoryErrorInformationHandle(index));

						//メモリフォールバック状態
						base.ReportEvent(alertObj, ALERT_TYPE, ESMKIND, data, values);
					}
				}
			}
			catch (ArgumentOutOfRangeException ex)
			{
				// An index of -1 in these logs means the failure occurred in GetSmbiosCount,
				// before the loop.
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
