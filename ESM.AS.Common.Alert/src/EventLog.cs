/*
 * Writes one alert to the Windows event log through System.Diagnostics.EventLog.WriteEvent,
 * choosing the entry type from the top four bits of the event ID, and records progress and
 * failures in a trace log of its own. The constructor stores the ID, source, dump and values, then
 * builds the trace log from the "AlertEventLog" configuration. If that configuration can't be read
 * or is invalid, it falls back to fixed defaults. Report returns false for a zero ID, for
 * unrecognised severity bits, or when one of four caught exceptions is thrown by the write.
 */
using System;
using System.Diagnostics;
using ESM.AS.Common.EsmUtil;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Common.Alert
{
	/// <summary>
	/// EventLog class is the class used for event logging.
	/// </summary>
	internal class EventLog : IReport
	{
		#region Instance variable.

		/// <summary>
		/// Trace log instance.
		/// </summary>
		private ESM.AS.Common.TraceLog.TraceLog log;

		/// <summary>
		/// ID of event log.
		/// </summary>
		private uint eventID;

		/// <summary>
		/// Source name of event log.
		/// </summary>
		private string eventSource;

		/// <summary>
		/// dump data of event log.
		/// </summary>
		private byte[] dump;

		/// <summary>
		/// value data of event log.
		/// value embeded in the value is inserted into message string.
		/// </summary>
		private object[] values;
		#endregion
		#region Constructor

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="_eventID">EventID</param>
		/// <param name="_eventSource">EventSource</param>
		/// <param name="_dump">Dump</param>
		/// <param name="_values">Values</param>
		public EventLog(uint _eventID, string _eventSource, byte[] _dump, object[] _values)
		{
			this.eventID = _eventID;
			this.eventSource = _eventSource;
			this.dump = _dump;
			this.values = _values;

			// Stays null if one of the four exceptions below is caught, which sends construction
			// to the default log settings.
			TraceLogConfig log_conf = null;
			try
			{
				log_conf = new TraceLogConfig("AlertEventLog");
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
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\AlertEventLog.log", 3, 512000, 2);
			}
			else if (log_conf.IsValid)
			{
				this.log = new ESM.AS.Common.TraceLog.TraceLog(log_conf.FilePath, log_conf.LogLevel, log_conf.MaxLogSize, log_conf.Generation);
			}
			else
			{
				// Same defaults as the null case, used when the configuration was read but is not
				// valid.
				this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\AlertEventLog.log", 3, 512000, 2);
			}
		}
		#endregion
		#region IReport member

		/// <summary>
		/// Record EventLog.
		/// </summary>
		/// <returns>True if successful, otherwise false.</returns>
		public bool Report()
		{
			bool is_success = true;

			// A zero ID is rejected silently, before anything is written to the trace log.
			if (this.eventID == 0)
			{
				return false;
			}

			EventLogEntryType writing_event_type;
			// Only the top nibble decides the type: 0xC0000123 masks to 0xC0000000 and gives
			// Error. A top nibble of 0x8 gives Warning, and 0x4 gives Information.
			if ((this.eventID & 0xF0000000) == 0xC0000000)
			{
				writing_event_type = EventLogEntryType.Error;
			}
			else if ((this.eventID & 0xF0000000) == 0x80000000)
			{
				writing_event_type = EventLogEntryType.Warning;
			}
			else if ((this.eventID & 0xF0000000) == 0x40000000)
			{
				writing_event_type = EventLogEntryType.Information;
			}
			else
			{
				// Any other top nibble, such as 0x00000005 or 0xE0000001, is logged in hex and
				// rejected.
				this.log.OutputLog(TraceLog.TraceLog.Error, "EventID is invalid value. {0:X}", this.eventID);
				return false;
			}

			try
			{
				// Category is always 0. Dump goes in as the entry's binary data, and values as its
				// insertion strings.
				System.Diagnostics.EventLog.WriteEvent(this.eventSource, new EventInstance(this.eventID, 0, writing_event_type), this.dump, this.values);
			}
			catch (ArgumentNullException e)
			{
				this.log.OutputLog(TraceLog.TraceLog.Error, "An ArgumentNullException occurred at Writing EventLog. Message: " + e.Message + " StackTrace: " + e.StackTrace);
				is_success = false;
			}
			catch (ArgumentException e)
			{
				this.log.OutputLog(TraceLog.TraceLog.Error, "An ArgumentException occurred at Writing EventLog. Message: " + e.Message + " StackTrace: " + e.StackTrace);
				is_success = false;
			}
			catch (InvalidOperationException e)
			{
				this.log.OutputLog(TraceLog.TraceLog.Error, "An InvalidOperationException occurred at Writing EventLog. Message: " + e.Message + " StackTrace: " + e.StackTrace);
				is_success = false;
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				this.log.OutputLog(TraceLog.TraceLog.Error, "A Win32Exception occurred at Writing EventLog. Message: " + e.Message + " StackTrace: " + e.StackTrace + "ErrorCode: " + e.ErrorCode);
				is_success = false;
			}
			// Logged whether the write succeeded or failed.
			this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Information, "WriteEvent end.");

			return is_success;
		}
		#endregion
	}
}
