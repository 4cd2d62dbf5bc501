/*
 * Holds what CpuFallback and MemoryFallback share: the esmsswmi.dll presence check, an SMBIOS
 * version threshold, the alert reporting call and the alert table. The table is a static field, so
 * the XML is read once, when FallbackBase is first initialized. It becomes a dictionary keyed by
 * each Event's Key element, with Japanese or English texts chosen by the current culture.
 * AlertTableReader does the parsing, and AlertEvent carries one entry's ID, trap name, detail and
 * handling text into ReportEvent, which builds an Alert and sends it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ESM.AS.Common;
using ESM.AS.Common.TraceLog;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.Alert;

namespace ESM.AS.Service.ESMCommonService.Fallback
{
	/// <summary>
	/// CPUFallback&MemoryFallback共通のフィールド・プロパティ・メソッドを実装したスーパークラス。
	/// </summary>
	public class FallbackBase
	{
		#region 定数、カプセル化
		/// <summary>各種定義</summary>
		//共通定義
		const string DLL_FILE_ESMSSWMI = "esmsswmi.dll"; //esmsswmiファイル名
		const string FILEPATH_XML_ALERT = @"%EsmDir%\bin\ESMFallbackEvent.xml"; //ESMFallbackEvent.xmlのファイルパス

		/// <summary>ESM種別</summary>
		protected const string ESMKIND = "ESM/SM";
		/// <summary>SMBIOSの以下のバージョンならESMを使用しない</summary>
		uint SMBIOS_VERSION = 0x0203;
		#endregion
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public FallbackBase() { }

		#region esmsswmi存在チェック
		/// <summary>
		/// esmsswmi存在チェック
		/// </summary>
		/// <returns>終了ステータス</returns>
		protected bool IsExistWmiDll()
		{
			//戻り値
			bool isExist = false;

			//esmsswmi存在チェック
			if (EsmFile.FileExists(EsmDirectory.GetSystemFolderPath(false), DLL_FILE_ESMSSWMI, Logs.LogInstance))
			{
				isExist = true;
			}

			return isExist;
		}
		#endregion

		#region Smbiosのバージョンチェック処理
		/// <summary>
		/// Smbiosのバージョンチェック処理
		/// </summary>
		/// <param name="version">バージョン情報</param>
		/// <returns>処理継続：true, 継続不可：false</returns>
		protected bool CheckSmbiosVersion(uint version)
		{
			// This returns true for versions at or above 0x0203: 0x0202 gives false, while 0x0203
			// and 0x0300 give true.
			bool ret = false;

			//バージョンチェック
			if (SMBIOS_VERSION <= version)
			{
				ret = true;
			}
			return ret;
		}
		#endregion

		#region ESMへの通知処理
		/// <summary>
		/// ESMへの通知
		/// </summary>
		/// <param name="eventObj">[in] Eventオブジェクト</param>
		/// <param name="alertType">[in] TrapType名</param>
		/// <param name="esmKind">[in] ESM同一の作りのモニタ間で違うのはESM/MAのような違いがあった場合の為</param>
		/// <param name="dump">[in] Dump情報</param>
		/// <param name="values">[in] 各Trap時に個別に必要とする情報から作った文字列</param>
		protected void ReportEvent(AlertEvent eventObj, string alertType, string esmKind, byte[] dump, object[] values)
		{
			// The log line below casts values to string[], so callers pass string arrays, as both
			// fallback classes do. BitConverter.ToString renders the dump as hyphen-separated hex
			// pairs, so bytes 0x01,0x00 appear as "01-00".
			Alert alert = new Alert(eventObj.TrapName                       //TrapName:ControlManagerへ通知するTrapName(= ESM-AGT.mibに記載された名称)
									, eventObj.EventID                      //EventID:ESM-AGT.mib中の TrapName:OBJECTS {}に記載された値
									, EsmDefinition.EventSourceMain         //EvntSource:ESMCSで使用する
									, alertType                    //AlertType:ControlManagerへ通知するAlertType(= ESM-AGT.mibに記載されたトラップ、アラームの分類)
									, esmKind                               //ESMKind:ESM種別文字列
									, DateTime.Now                          //NoticeTime:通知日時(オフセット付)
									, eventObj.DetailInfo                   //DetailInfo:アラートの詳細情報
									, eventObj.DealMethod                   //DealMethod:アラートの対処方法
									, dump                                  //DUMPINFO:8バイト単位16進dump情報("8文字+半角SP"を16回繰り返したもの)
									, values                                //変数ハンドル, func引数, Function, #数値, #文字列(=MAKEストリング)
									);

			//出力用文字列
			string[] values_Str = values as string[];

			//通知情報のLog出力
			Logs.LogInstance.OutputLog(TraceLog.Information, "output report vaues.dump=[{0}], values=[{1}]", BitConverter.ToString(dump), string.Join(",", values_Str));

			//通知処理
			if (!alert.ReportEvent(true, true, true))
			{
				// A failed send is only logged. The method returns nothing, so callers cannot see
				// the failure and their result stays true.
				Logs.LogInstance.OutputLog(TraceLog.Error, "I failed in event output.");
				return;
			}
		}
		#endregion

		#region アラートイベント処理
		//AlertEventTable
		protected static Dictionary<string, AlertEvent> AlertEventTable = AlertTableReader.GetAlertEventList(FILEPATH_XML_ALERT, System.Globalization.CultureInfo.CurrentCulture.LCID);
		#endregion
	}

	/// <summary>
	/// AlertEvent種別
	/// </summary>
	public class AlertEvent
	{
		/// <summary>
		/// This value is parsed from the hex text of the EventID element.
		/// </summary>
		internal readonly uint EventID;
		internal readonly string TrapName;
		internal readonly string DetailInfo;
		internal readonly string DealMethod;

		public AlertEvent(uint _eventID, string _TrapName,string _DetailInfo,string _DealMethod)
		{
			EventID = _eventID;
			TrapName = _TrapName;
			DetailInfo = _DetailInfo;
			DealMethod = _DealMethod;
		}
	}

	internal static class AlertTableReader
	{
		/// <summary>
		/// Unlisted SystemExceptions from loading are rethrown. Because this runs in FallbackBase's
		/// static initializer, they surface as TypeInitializationException on the first use of that
		/// class.
		/// </summary>
		internal static System.Collections.Generic.Dictionary<string, AlertEvent> GetAlertEventList(string pathForXml, int lcid)
		{
			System.Collections.Generic.Dictionary<string, AlertEvent> ret = new System.Collections.Generic.Dictionary<string, AlertEvent>();
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			try
			{
				// With no resolver, Load does not fetch external DTDs or entities.
				doc.XmlResolver = null;
				doc.Load(System.Environment.ExpandEnvironmentVariables(pathForXml));
			}
			catch (System.SystemException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
				// For these exceptions an empty dictionary is returned, so every later key lookup
				// fails with KeyNotFoundException.
				if (ex is System.Xml.XmlException ||ex is System.ArgumentException||
				     ex is System.IO.IOException|| ex is System.UnauthorizedAccessException||
				     ex is System.NotSupportedException|| ex is System.Security.SecurityException)
				{
					return ret;
				}
				throw;
			}

			// ChildNodes counts comment nodes too, so a root that holds only a comment passes this
			// check.
			if (doc.DocumentElement.ChildNodes.Count == 0)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "Xml is abnormal.");
				return ret;
			}

			//ElementName
			string useLang = "en";
			// 1041 is the Japanese LCID; any other culture uses the English Content block.
			if (lcid == 1041)
			{
				useLang = "ja";
			}

			string key;
			AlertEvent ev;
			foreach (System.Xml.XmlNode nd in doc.DocumentElement.ChildNodes)
			{
				// Comment nodes also fail this name test and are logged as unknown.
				if (!nd.Name.Equals(@"Event"))
				{
					Logs.LogInstance.OutputLog(TraceLog.Warning,"unknown node name exists. {0}", nd.Name);
					continue;
				}
				if (XmlElementToAlertEvent((System.Xml.XmlElement)nd, useLang, out key, out ev))
				{
					// Dictionary.Add throws ArgumentException on a repeated Key, and that
					// exception is not caught here.
					ret.Add(key, ev);
				}
			}

			return ret;
		}

		/// <summary>
		/// Flattens an Event's child elements into name/value pairs, taking the children of the
		/// Content element whose xml:lang matches useLang. It then requires Key, EventID, TrapName,
		/// DetailInfo and DealMethod.
		/// </summary>
		private static bool XmlElementToAlertEvent(System.Xml.XmlElement element, string useLang, out string key,out AlertEvent ev)
		{
			key = null;
			ev = null;

			System.Collections.Generic.Dictionary<string,string> hash = new System.Collections.Generic.Dictionary<string, string>();

			// Only element children are read; comments and text nodes are passed over.
			foreach (System.Xml.XmlElement e in element.SelectNodes("*"))
			{
				// A Content element for another language falls to the else branch and is stored
				// under the name Content, which nothing reads. A repeated element name keeps its
				// last value.
				if (e.Name == "Content" && e.GetAttribute("xml:lang") == useLang)
				{
					foreach (System.Xml.XmlElement e2 in e.SelectNodes("*"))
					{
						// InnerXml keeps markup, so escaped text such as &amp; stays escaped in
						// the alert strings.
						hash[e2.Name] = e2.InnerXml.Trim();
					}
				}
				else
					hash[e.Name] = e.InnerXml.Trim();
			}

			hash.TryGetValue(@"Key", out key);
			if (string.IsNullOrEmpty(key))
			{
				Logs.LogInstance.OutputLog(TraceLog.Warning,"Key element not exist");
				return false;
			}
			
			try
			{
				// EventID is parsed as hex, so "1A" gives 26. A missing element raises
				// KeyNotFoundException, and bad text raises FormatException or OverflowException;
				// each of these makes the event be skipped.
				ev = new AlertEvent(System.Convert.ToUInt32(hash[@"EventID"], 16),					
					hash[@"TrapName"],
					hash[@"DetailInfo"],
					hash[@"DealMethod"]);
			}
			catch (System.SystemException ex)
			{
				Logs.LogInstance.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
				if (ex is System.ArgumentException || ex is System.FormatException ||
					 ex is System.OverflowException || ex is System.Collections.Generic.KeyNotFoundException)
				{
					return false;
				}
				throw;
			}
			return true;
		}
	}
}
