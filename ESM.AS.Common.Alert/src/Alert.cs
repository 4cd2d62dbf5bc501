using System;

using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Common.Alert
{
	/// <summary>
	/// Alert is used for event notification.
	/// </summary>
	public class Alert
	{
		/// <summary>
		/// Error code of this module.
		/// </summary>
		private int errorCode;

		/// <summary>
		/// TraceLog class instance.
		/// </summary>
		private ESM.AS.Common.TraceLog.TraceLog log;

		/// <summary>
		/// Property for retrieve content of errorCode.
		/// The value of errorCode shows module's processing status.
		/// </summary>
		public int ErrorCode
		{
			get { return errorCode; }
			private set { errorCode = value; }
		}

		/// <summary>
		/// Name of trap to report alert.
		/// </summary>
		public string TrapName
		{
			get;
			set;
		}

		/// <summary>
		/// ID of event log to report alert.
		/// </summary>
		public uint EventID
		{
			get;
			set;
		}

		/// <summary>
		/// Source name of event log to report alert.
		/// </summary>
		public string EventSource
		{
			get;
			set;
		}

		/// <summary>
		/// Type of alert.
		/// </summary>
		public string AlertType
		{
			get;
			set;
		}

		/// <summary>
		/// Category of ESM.
		/// </summary>
		public string EsmKind
		{
			get;
			set;
		}

		/// <summary>
		/// Date and Time of event occurrence.
		/// </summary>
		public DateTime TimeStamp
		{
			get;
			set;
		}

		/// <summary>
		/// Detail information for an alert.
		/// </summary>
		public string DetailInfo
		{
			get;
			set;
		}

		/// <summary>
		/// Processing method to handle an alert.
		/// </summary>
		public string DealMethod
		{
			get;
			set;
		}

		/// <summary>
		/// Data attached to allert message.
		/// </summary>
		public byte[] Dump
		{
			get;
			set;
		}

		/// <summary>
		/// Value embedded in alert message.
		/// </summary>
		public object[] Values
		{
			get;
			set;
		}

		public Alert(string trapName, uint eventID, string eventSource, string alertType, string esmKind, DateTime timeStamp,
			string detailInfo, object[] values)
		{
			// Bits 0 to 2 each mark one reporting channel as still pending. ReportEvent clears a
			// bit once that channel has no work left, so 0 means every channel is done.
			this.ErrorCode = 0x07;

			this.TrapName = trapName;
			this.EventID = eventID;
			this.EventSource = eventSource;
			this.AlertType = alertType;
			this.EsmKind = esmKind;
			this.TimeStamp = timeStamp;
			this.DetailInfo = detailInfo;
			// This overload has no handling method and no dump data. The dump is null, so the
			// event is written without binary data.
			this.DealMethod = "";
			this.Dump = null;
			this.Values = values;

			// If the "Alert" config cannot be read because it throws one of the caught exceptions,
			// log_conf stays null. The code then uses the default trace log, and the constructor
			// itself does not throw for those cases.
			TraceLogConfig log_conf = null;
			try
			{
				log_conf = new TraceLogConfig("Alert");
			}
			catch (System.ObjectDisposedException)
			{
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (System.IO.IOException)
			{
			}
			catch (System.UnauthorizedAccessException)
			{
			}
			if (log_conf == null)
			{
				// Default trace log settings: the path under %EsmDir%, level 3, a size of 512000,
				// and 2 generations.
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\Alert.log", 3, 512000, 2);
			}
			else if (log_conf.IsValid)
			{
				this.log = new ESM.AS.Common.TraceLog.TraceLog(log_conf.FilePath, log_conf.LogLevel, log_conf.MaxLogSize, log_conf.Generation);
			}
			else
			{
				// An unreadable config and a config that fails IsValid both fall back to the same
				// default log.
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\Alert.log", 3, 512000, 2);
			}

		}

		public Alert(string trapName, uint eventID, string eventSource, string alertType, string esmKind, DateTime timeStamp,
			string detailInfo, string dealMethod, byte[] dump, object[] values)
		{
			this.ErrorCode = 0x07;

			this.TrapName = trapName;
			this.EventID = eventID;
			this.EventSource = eventSource;
			this.AlertType = alertType;
			this.EsmKind = esmKind;
			this.TimeStamp = timeStamp;
			this.DetailInfo = detailInfo;
			this.DealMethod = dealMethod;
			this.Dump = dump;
			this.Values = values;

			// This follows the same fallback order as the other constructor. A change to one must
			// be made to the other as well.
			TraceLogConfig log_conf = null;
			try
			{
				log_conf = new TraceLogConfig("Alert");
			}
			catch (System.ObjectDisposedException)
			{
			}
			catch (System.Security.SecurityException)
			{
			}
			catch (System.IO.IOException)
			{
			}
			catch (System.UnauthorizedAccessException)
			{
			}
			if (log_conf == null)
			{
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\Alert.log", 3, 512000, 2);
			}
			else if (log_conf.IsValid)
			{
				this.log = new ESM.AS.Common.TraceLog.TraceLog(log_conf.FilePath, log_conf.LogLevel, log_conf.MaxLogSize, log_conf.Generation);
			}
			else
			{
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\Alert.log", 3, 512000, 2);
			}
		}

		/// <summary>
		/// The cimEnable and wmiEnable flags are not read. Only eventLogEnable decides what gets
		/// reported.
		/// </summary>
		public bool ReportEvent(bool cimEnable, bool wmiEnable, bool eventLogEnable)
		{
			bool is_success = true;
			this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Information, 
				"Report Method Start.\r\nTrapName   : " + this.TrapName +
				"\r\nEventID    : " + Convert.ToString(this.EventID, 16) +
				"\r\nEventSource: " + this.EventSource +
				"\r\nTimeStamp  : " + this.TimeStamp.ToString("yyyyMMddHHmmss.ffffff"));
			this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Debug,
				"\r\nDetailInfo : " + this.DetailInfo + "\r\nDealMethod : " + this.DealMethod);
			
			// Clears bit 0 (the CIM channel status). Nothing here reports through CIM, so the bit
			// is cleared whatever cimEnable is. For example, 0x07 & 0x06 = 0x06.
			this.ErrorCode &= Convert.ToInt32("110", 2);

			// Clears bit 1 (the WMI channel status) without looking at wmiEnable. After both
			// masks, ErrorCode is 0x04, and only the event log bit is still set.
			this.ErrorCode &= Convert.ToInt32("101", 2);

			// Event Log report.
			if (eventLogEnable)
			{
				// A new EventLog instance is created for every report, so each call also builds
				// its own trace log.
				EventLog report = new EventLog(this.EventID, this.EventSource, this.Dump, this.Values);
				if (!report.Report())
				{
					is_success = false;
					this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "Report by EventLog failed.");
				}
				else
				{
					// Clears bit 2 only after a successful write. A failed write leaves ErrorCode
					// at 0x04, and ReportEvent then returns false.
					this.ErrorCode &= Convert.ToInt32("011", 2);
					this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Debug, "Report by EventLog");
				}
			}
			else
			{
				// A disabled event log channel counts as done, so ErrorCode ends at 0 and the
				// method returns true.
				this.ErrorCode &= Convert.ToInt32("011", 2);
			}

			this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Information, "Report Method End.");
			return is_success;
		}
	}
}
