/*
 * Wraps the native ESMGetSmbiosByMs and ESMGetSmbiosVerbyMs calls, which the SMBIOS type classes
 * use to count entries of a type, read one entry into its buffer and fetch the SMBIOS version.
 * Requests are sent as device I/O control codes built by CTL_CODE, with one unmanaged buffer
 * serving as both input and output. A failed native call or a missing DLL is logged and turned
 * into a false or zero result.
 */
using System;
using System.Runtime.InteropServices;

using ESM.AS.Common;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	#region SMBIOSベースクラス
	/// <summary>
	/// SMBIOSの各タイプの情報群操作に共通するコードをまとめたクラス
	/// </summary>
	public class SmbiosBase
	{
		#region 構造体
		/// <summary>
		/// SMBIOS型番とインデックスの指定に使う構造体
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
		internal struct SMBIOS_GET_NUMBER
		{
			//タイプ
			private byte type;
			//インデックス
			private UInt16 number;

			/// <summary>
			/// タイプの取得
			/// </summary>
			public byte Type
			{
				get { return type; }
				set { type = value; }
			}
			/// <summary>
			/// インデックスの取得
			/// </summary>
			public ushort Number
			{
				get { return number; }
				set { number = value; }
			}
		}
		#endregion

		#region コントロールコードを作る処理
		/// <summary>
		/// デバイスI/Oのコントロールコードを作る処理部分
		/// </summary>
		/// <param name="DeviceType">[in] 現在使用するデバイス</param>
		/// <param name="Function">[in] 処理名</param>
		/// <param name="Method">[in] 入出力の指定</param>
		/// <param name="Access">[in] データアクセス方法</param>
		/// <returns>作られたコントロールコード</returns>
		
		private static uint CTL_CODE(uint DeviceType, uint Function, uint Method, uint Access)
		{
			// Packs the fields in the Windows control-code layout: device type in bits 16-31,
			// access in bits 14-15, function in bits 2-13 and method in bits 0-1.
			return ((DeviceType << 16) | (Access << 14) | ((Function) << 2) | (Method));
		}

		const uint FILE_DEVICE_CALTETIX_SYSSMBIOS = 0x8083;		//SMBIOSデバイスタイプ
		const uint METHOD_BUFFERED = 0;						//入出力の指定
		const uint FILE_ANY_ACCESS = 0;						//データアクセス方法

		/// <summary>
		/// With these values the code is 0x8083 &lt;&lt; 16 | 3920 &lt;&lt; 2 = 0x80833D40; the
		/// number query below comes to 0x80833D48.
		/// </summary>
		uint IOCTL_GET_STRUCTURE_TYPE_AND_OFFSET = CTL_CODE(FILE_DEVICE_CALTETIX_SYSSMBIOS, 3920,
			METHOD_BUFFERED, FILE_ANY_ACCESS);

		uint IOCTL_GET_STRUCTURE_NUMBER = CTL_CODE(FILE_DEVICE_CALTETIX_SYSSMBIOS, 3922,
			METHOD_BUFFERED, FILE_ANY_ACCESS);
		#endregion

		#region タイプ毎の情報を取得する処理
		/// <summary>
		/// Smibios情報を取得する処理
		/// </summary>
		/// <param name="instance">[in] Smibios情報</param>
		/// <param name="index">[in] 引き出すデータのindex</param>
		/// <returns>情報の取得$状態:true成功状態 false失敗状態</returns>
		protected bool GetSmbiosData(ISmbiosStructure instance, int index)
		{
			//[内部変数]現在のステータス$(戻り値に使われる)
			bool bRet = false;

			//[内部変数]ESMGetSmbiosByMsが返すステータス
			UInt32 cbReturn = 0;

			//ポインタを取り出す
			IntPtr ptrReceive = instance.GetStructurePtr(index);

			// The same buffer is sent as input and receives the output, with both sized by
			// instance.Size. A zero pointer skips the native call and gives false.
			try
			{
				//SMBIOSのデータを取得する処理を実行
				if (IntPtr.Zero != ptrReceive
					&& SafeNativeMethods.ESMGetSmbiosByMs(IntPtr.Zero, IOCTL_GET_STRUCTURE_TYPE_AND_OFFSET, ptrReceive
						, instance.Size, ptrReceive, instance.Size, ref cbReturn, IntPtr.Zero))
				{
					//すでに作った空間にSMBIOSから引き出したデータを上書きする
					instance.SetStructurePtr(ptrReceive, index);
					//成功として記録
					bRet = true;
					Logs.LogInstance.OutputLog(TraceLog.Trace, "I succeed in the merit of the data of the SMBIOS structure. status=[{0}]", cbReturn);
				}
				else
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "I fail in the merit of the SMBIOS data. I failed in execution of the function. status=[{0}]", cbReturn);
				}
			}
			catch (DllNotFoundException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error,
					"esmsswmi.dll doesn't exist.[{0}]", ex.Message);
				bRet = false;
			}

			//メモリの開放
			if (IntPtr.Zero != ptrReceive)
			{
				// The buffer from GetStructurePtr is freed here after both a successful and a
				// failed call. SetStructurePtr above must therefore take what it needs from the
				// buffer first.
				Marshal.FreeHGlobal(ptrReceive);
				ptrReceive = IntPtr.Zero;
			}

			return bRet;
		}
		#endregion

		#region SMBIOSのタイプの個数を取る処理
		/// <summary>
		/// SMBIOSのタイプの個数を取る処理
		/// </summary>
		/// <param name="bSmbiosType">[in] Type</param>
		/// <returns>SMBIOSのタイプの個数</returns>
		protected UInt16 GetSmbiosCount(Byte bSmbiosType)
		{
			//個数の初期化
			UInt16 Smbios_Count = 0;

			//ESMGetSmbiosByMsが返すステータス
			UInt32 cbReturn = 0;

			//返す構造体の初期化
			SMBIOS_GET_NUMBER SmbiosStructQuery = new SMBIOS_GET_NUMBER();

			//Typeの指定
			SmbiosStructQuery.Type = bSmbiosType;

			//構造体のサイズの計測
			int sz = Marshal.SizeOf(typeof(SMBIOS_GET_NUMBER));

			//データ格納場所を作る
			IntPtr ptr = Marshal.AllocHGlobal(sz);

			//コピーする
			Marshal.StructureToPtr(SmbiosStructQuery, ptr, false);

			// Pack = 1 makes the query struct 3 bytes, a byte type followed by a ushort number.
			// The count is read back from the same buffer after the call.
			try
			{
				//SMBIOS情報を取得する処理
				if (SafeNativeMethods.ESMGetSmbiosByMs(IntPtr.Zero, IOCTL_GET_STRUCTURE_NUMBER, ptr,
					sz, ptr, sz, ref cbReturn, IntPtr.Zero))
				{
					//個数を引き出す
					SmbiosStructQuery = (SMBIOS_GET_NUMBER)Marshal.PtrToStructure(ptr, typeof(SMBIOS_GET_NUMBER));
					// Number goes in as 0, since only Type is set, and comes back as the count.
					Smbios_Count = SmbiosStructQuery.Number;
					Logs.LogInstance.OutputLog(TraceLog.Information, "I succeed in the merit of the number of the SMBIOS Type{0} Data. Ret=[{1}] Status=[{2}]"
										   , bSmbiosType, Smbios_Count, cbReturn);
				}
				else
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "I fail in the merit of the SMIBIOS Type{0} Count. Status=[{1}]", bSmbiosType, cbReturn);
				}
			}
			catch (DllNotFoundException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error,
					"esmsswmi.dll doesn't exist.[{0}]", ex.Message);
				// A missing DLL or a failed call both yield 0, the same value as finding no
				// entries.
				Smbios_Count = 0;
			}

			//メモリの開放
			Marshal.FreeHGlobal(ptr);
			ptr = IntPtr.Zero;

			return Smbios_Count;
		}
		#endregion

		#region SMBIOSのバージョンを取得する処理
		/// <summary>
		/// SMBIOSのバージョンを取得する処理
		/// </summary>
		/// <returns>SMBIOSのバージョン(1.2.3のようなバージョン番号ではなく、0x0201を出す)</returns>
		public uint GetSmbiosVersion()
		{
			// 0 stands for failure, so a version of 0 always fails CheckSmbiosVersion's 0x0203
			// threshold.
			uint smbVer = 0;

			try
			{
				//SMBIOSのバージョンを取得する処理
				if (!SafeNativeMethods.ESMGetSmbiosVerbyMs(ref smbVer))
				{
					Logs.LogInstance.OutputLog(TraceLog.Error, "I fail in Version information acquisition. I failed in execution of the function.");
					smbVer = 0;
				}
				else
				{
					Logs.LogInstance.OutputLog(TraceLog.Trace, "The version of acquired SMBIOS Version is [{0}].", smbVer);
				}
			}
			catch (DllNotFoundException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error,
					"esmsswmi.dll doesn't exist.[{0}]", ex.Message);
				smbVer = 0;
			}
			return smbVer;
		}
		#endregion

		#region Log設定
		/// <summary>
		/// 環境設定キー構成親パス
		/// </summary>
		const string TRAGE_LOG_REGISTRY_PATH = @"FallbackMonitor";
		#endregion

	}
	#endregion
}
