/*
 * Turns CPU load changes and internal conditions into alerts written through the shared Alert
 * class. When the class is first used, a table of alert definitions is built from an XML file.
 * Each definition is keyed by its event's Key element and carries Japanese text when the current
 * LCID is 1041, English otherwise. SendLoadAlert and WriteGeneralEvent both look a definition up
 * by one of the private key constants, build an Alert with the fixed source, type and kind
 * strings, and report it. A failed report is recorded only in the trace log.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Globalization;

using ESM.AS.Common.TraceLog;
using ESM.AS.Common.Alert;

namespace ESM.AS.Provider.Cpu
{
    internal static class CpuAlert
    {
        /// <summary>
        /// Keys into AlertEventTable; each must equal the Key element of one Event in the XML. The
        /// Total* names serve the reading for all CPUs (index 0), the plain names a single CPU, and
        /// the Internal* names the general events.
        /// </summary>
        private const string TotalFatal = "TotalFatal";
        private const string TotalFatalRecover = "TotalFatalRecover";
        private const string TotalWarning = "TotalWarning";
        private const string TotalWarningRecover = "TotalWarningRecover";
        private const string Fatal = "Fatal";
        private const string FatalRecover = "FatalRecover";
        private const string Warning = "Warning";
        private const string WarningRecover = "WarningRecover";
        private const string InternalError = "InternalError";
        private const string LowThreasholdInvalid = "LowThreasholdInvalid";
        private const string HighThreasholdInvalid = "HighThreasholdInvalid";
        private const string ThreasholdInvalid = "ThreasholdInvalid";
        private const string InternalWarining = "InternalWarining";
        private const string InternalInformation = "InternalInformation";

        /// <summary>
        /// Built once on first use of the class; pathForXml is a const, so it is usable here
        /// although declared further down. A missing or unreadable file leaves the table empty, and
        /// then every lookup below throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, AlertEvent> AlertEventTable = GetAlertEventList(pathForXml, CultureInfo.CurrentCulture.LCID);

        // Parameters for ReportEvent
        private const string AlertType = "CPU";
        private const string EsmKind = "ESM/SM";
        private const string EventSource = @"ESMCpuPerf";
        private const string pathForXml = @"%EsmDir%\bin\CpuEvent.xml";

        /// <summary>
        /// One alert definition read from the XML: EventID parsed from hexadecimal, the other three
        /// the trimmed inner XML of their elements.
        /// </summary>
        internal class AlertEvent
        {
            internal readonly UInt32 EventID;
            internal readonly string TrapName;
            internal readonly string DetailInfo;
            internal readonly string DealMethod;

            internal AlertEvent(UInt32 _eventID, string _TrapName, string _DetailInfo, string _DealMethod)
            {
                EventID = _eventID;
                TrapName = _TrapName;
                DetailInfo = _DetailInfo;
                DealMethod = _DealMethod;
            }
        }

        /// <summary>
        /// Reports one load alert. Index 0 stands for the total of all CPUs and picks a Total*
        /// event with an empty insert string; any other index picks the per-CPU event and passes
        /// the index itself as the insert. In both groups a type other than Fatal, FatalRecover or
        /// Warning falls to the WarningRecover event.
        /// </summary>
        internal static void SendLoadAlert(ESM.AS.Provider.Monitor.Alert type, AlertMode mode, uint index, long oldLoad, long newLoad, long[] threshold)
        {
            if ((type == ESM.AS.Provider.Monitor.Alert.None) || (mode == AlertMode.None))
            {
                return;
            }

            object[] stringForMessage = new object[1] { -1 };
            AlertEvent alertEvent = AlertEventTable[TotalFatal];

            if (index == 0) stringForMessage[0] = "";
            else stringForMessage[0] = index;

            if (index == 0)
            {
                switch (type)
                {
                    case ESM.AS.Provider.Monitor.Alert.Fatal: alertEvent = AlertEventTable[TotalFatal]; break;
                    case ESM.AS.Provider.Monitor.Alert.FatalRecover: alertEvent = AlertEventTable[TotalFatalRecover]; break;
                    case ESM.AS.Provider.Monitor.Alert.Warning: alertEvent = AlertEventTable[TotalWarning]; break;
                    default: alertEvent = AlertEventTable[TotalWarningRecover]; break;
                }
            }
            else
            {
                switch (type)
                {
                    case ESM.AS.Provider.Monitor.Alert.Fatal: alertEvent = AlertEventTable[Fatal]; break;
                    case ESM.AS.Provider.Monitor.Alert.FatalRecover: alertEvent = AlertEventTable[FatalRecover]; break;
                    case ESM.AS.Provider.Monitor.Alert.Warning: alertEvent = AlertEventTable[Warning]; break;
                    default: alertEvent = AlertEventTable[WarningRecover]; break;
                }
            }

            // Raw data holds the old and new load plus every threshold, in invariant culture:
            // oldLoad 70, newLoad 95 and thresholds {80, 90} give "70to95,80/90", stored as ASCII
            // bytes.
            string[] thresholdStrings = Array.ConvertAll<long, string>(threshold, (l => l.ToString(CultureInfo.InvariantCulture)));
            string thresholdString = oldLoad.ToString(CultureInfo.InvariantCulture) + "to" + newLoad.ToString(CultureInfo.InvariantCulture) + "," + String.Join("/", thresholdStrings);
            byte[] threasholdInfo = Encoding.ASCII.GetBytes(thresholdString);

            Alert alert = new Alert(alertEvent.TrapName, alertEvent.EventID, EventSource, AlertType, EsmKind, DateTime.Now, alertEvent.DetailInfo, alertEvent.DealMethod, threasholdInfo, stringForMessage);

            bool result;
            // All passes true for each of the three ReportEvent flags; any other mode, here
            // EventLog, sets only the third.
            if (mode == AlertMode.All)
            {
                result = alert.ReportEvent(true, true, true);
            }
            else // mode == AlertMode.EventLog
            {
                result = alert.ReportEvent(false, false, true);
            }
            if (!result)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "Failed to ReportEvent. ErrorCode:0x{0:x} CPU:{1} Ev:0x{2:x8} {3}",
                    alert.ErrorCode, stringForMessage[0], alert.EventID, thresholdString);
            }
        }

        /// <summary>
        /// Writes a free-text internal event. Error and Warning pick their own definitions;
        /// Information and every other entry type, such as the audit types, use
        /// InternalInformation. The message is the only insert string and no raw data is attached.
        /// </summary>
        internal static void WriteGeneralEvent(EventLogEntryType type, string message)
        {
            AlertEvent alertEvent = AlertEventTable[InternalInformation];

            switch (type)
            {
                case EventLogEntryType.Error: alertEvent = AlertEventTable[InternalError]; break;
                case EventLogEntryType.Warning: alertEvent = AlertEventTable[InternalWarining]; break;
                case EventLogEntryType.Information: alertEvent = AlertEventTable[InternalInformation]; break;
            }

            object[] stringForMessage = new object[1] { message };

            Alert alert = new Alert(alertEvent.TrapName, alertEvent.EventID, EventSource, AlertType, EsmKind, DateTime.Now, alertEvent.DetailInfo, alertEvent.DealMethod, null, stringForMessage);

            bool result = alert.ReportEvent(false, false, true);
            if (!result)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "Failed to ReportEvent. ErrorCode:0x{0:x} Ev:0x{1:x8} {2}",
                    alert.ErrorCode, alert.EventID, message);
            }
        }

        /// <summary>
        /// Expands environment variables such as %EsmDir% in the path before loading. Load failures
        /// of the listed kinds, and a root with no children, give an empty table; other exceptions
        /// propagate.
        /// </summary>
        internal static Dictionary<string, AlertEvent> GetAlertEventList(string pathForXml, int lcid)
        {
            Dictionary<string, AlertEvent> _alertEventTable = new Dictionary<string, AlertEvent>();

            XmlDocument document = new XmlDocument();
            // With no resolver, DTDs and external entities named in the file are not fetched.
            document.XmlResolver = null;
            try
            {
                document.Load(Environment.ExpandEnvironmentVariables(pathForXml));
            }
            catch (SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (ex is XmlException
                    || ex is ArgumentException
                    || ex is System.IO.IOException
                    || ex is UnauthorizedAccessException
                    || ex is NotSupportedException
                    || ex is System.Security.SecurityException
                    )
                {
                    return _alertEventTable;
                }
                else
                {
                    throw;
                }
            }

            if (document.DocumentElement.ChildNodes.Count == 0)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "Xml is abnormal.");
                return _alertEventTable;
            }

            string useLang = "en";
            if (lcid == 1041/*Japanese*/)
            {
                useLang = "ja";
            }

            // Root children other than Event elements, comments included, are skipped with a
            // warning. An Event that fails to convert is left out, but a Key repeating an earlier
            // one makes Add throw ArgumentException, which is not caught here.
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                if (!node.Name.Equals("Event"))
                {
                    CpuTraceLog.OutputLog(TraceLog.Warning, "unknown node name exists. {0}", node.Name);
                    continue;
                }

                string key;
                AlertEvent alertEvent;
                bool result = XmlElementToAlertEvent((XmlElement)node, useLang, out key, out alertEvent);
                if (result)
                {
                    _alertEventTable.Add(key, alertEvent);
                }
            }
            return _alertEventTable;
        }

        /// <summary>
        /// Flattens an Event element into name/value pairs. A Content element whose xml:lang
        /// matches useLang contributes its own children, so per-language text lands under their
        /// names; a Content in another language is stored whole under the name Content and never
        /// read. A later element with the same name overwrites an earlier one. Returns false, with
        /// both outputs null, when Key is missing or empty, a required element is missing, or
        /// EventID does not parse.
        /// </summary>
        private static bool XmlElementToAlertEvent(XmlElement element, string useLang, out string key, out AlertEvent ev)
        {
            key = null;
            ev = null;

            Dictionary<string, string> dict = new Dictionary<string, string>();

            // Only element children are read; comments and text nodes are passed over.
            foreach(XmlElement child in element.SelectNodes("*"))
            {
                if ((child.Name == "Content") && (child.GetAttribute("xml:lang") == useLang))
                {
                    foreach (XmlElement grandchild in child.SelectNodes("*"))
                    {
                        // InnerXml keeps markup and entities as written, so text containing &amp;
                        // stays escaped in the stored value.
                        dict[grandchild.Name] = grandchild.InnerXml.Trim();
                    }
                    continue;
                }
                dict[child.Name] = child.InnerXml.Trim();
            }

            dict.TryGetValue("Key", out key);

            if (String.IsNullOrEmpty(key))
            {
                CpuTraceLog.OutputLog(TraceLog.Warning, "Key element not exist");
                return false;
            }

            try
            {
                // EventID is read as hexadecimal: "1F4" gives 500, and a 0x prefix is accepted. A
                // missing element throws KeyNotFoundException and a bad value FormatException or
                // OverflowException, each turned into false below.
                ev = new AlertEvent(
                        Convert.ToUInt32(dict["EventID"], 16),
                        dict["TrapName"],
                        dict["DetailInfo"],
                        dict["DealMethod"]
                        );
            }
            catch(SystemException ex)
            {
                CpuTraceLog.OutputLog(TraceLog.Error, "{0}:{1}", ex.GetType(), ex.Message);
                if (
                    ex is ArgumentException
                    || ex is FormatException
                    || ex is OverflowException
                    || ex is System.Collections.Generic.KeyNotFoundException
                )
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }

            return true;
        }
    }
}
