/*
 * Turns memory usage state changes and internal errors into reported alert events whose IDs and
 * texts come from an XML file. The event table is built once, on first use of the class, from the
 * Event elements and the Content block matching the current culture's language. Both senders look
 * up an entry by a key formed from device type and alert kind. They then build an Alert with the
 * shared source, type and kind values, report it and log any failure.
 */
using System;
using System.Collections.Generic;
using ESM.AS.Provider.Monitor;
using ESM.AS.Common.TraceLog;
using System.Xml;

namespace ESM.AS.Provider.Memory {
    internal static class MemoryAlert {
        //alert event key
        const string PhysicalError = "PhysicalError";
        const string PhysicalErrorRecovered = "PhysicalErrorRecovered";
        const string PhysicalWarning = "PhysicalWarning";
        const string PhysicalWarningRecovered = "PhysicalWarningRecovered";

        const string VirtualError = "VirtualError";
        const string VirtualErrorRecovered = "VirtualErrorRecovered";
        const string VirtualWarning = "VirtualWarning";
        const string VirtualWarningRecovered = "VirtualWarningRecovered";

        const string PageFileError = "PageFileError";
        const string PageFileErrorRecovered = "PageFileErrorRecovered";
        const string PageFileWarning = "PageFileWarning";
        const string PageFileWarningRecovered = "PageFileWarningRecovered";

        const string PhysicalInternalError = "PhysicalInternalError";
        const string VirtualInternalError = "VirtualInternalError";
        const string PageFileInternalError = "PageFileInternalError";

        //common value
        const string AlertType = "Memory";
        const string EsmKind = "ESM/SM";
        const string EventSource = "ESMMemoryUsage";
        /// <summary>
        /// %EsmDir% is expanded from the environment at load time, so the variable must be set for
        /// the file to be found.
        /// </summary>
        const string pathForXml = @"%EsmDir%\bin\ESMMemEvt.xml";

        /// <summary>
        /// Built by the type initializer on first use of the class, so the culture's LCID at that
        /// moment fixes the language for the process. An exception escaping here surfaces as
        /// TypeInitializationException.
        /// </summary>
        static Dictionary<string, AlertEvent> AlertEventTable = GetAlertEventList(pathForXml, System.Globalization.CultureInfo.CurrentCulture.LCID);

        /// <summary>
        /// Immutable definition read from one Event element; EventID comes from hexadecimal text.
        /// </summary>
        internal class AlertEvent {
            internal readonly uint EventID;
            internal readonly string TrapName;
            internal readonly string DetailInfo;
            internal readonly string DealMethod;

            internal AlertEvent(uint _eventID, string _TrapName, string _DetailInfo, string _DealMethod) {
                EventID = _eventID;
                TrapName = _TrapName;
                DetailInfo = _DetailInfo;
                DealMethod = _DealMethod;
            }
        }

        /// <summary>
        /// threshold is indexed by alert kind (0 error, 1 error recovered, 2 warning, 3 warning
        /// recovered), so it needs four entries. For example, a Physical Warning with threshold
        /// {90, 85, 80, 75} and newSize 83 reports PhysicalWarning with detail {80, 83}.
        /// </summary>
        internal static void SendUsageAlert(Alert type, AlertMode mode, DeviceType MemType, ulong newSize, long[] threshold) {
            if (type == Alert.None || mode == AlertMode.None) {
                return;
            }


            // This lookup only gives usageEvent a starting value, and every sending branch
            // replaces it. It still throws if PhysicalError is absent.
            AlertEvent usageEvent = AlertEventTable[PhysicalError];
            // detail carries the crossed threshold first and the new size second.
            object[] detail = new object[2];
            detail[1] = newSize;

            // Any Alert value other than None, Error, ErrorRecovered and Warning reaches the
            // default branches and is reported as warning recovered.
            if (MemType == DeviceType.Physical) {
                switch (type) {
                    case Alert.Error:
                        usageEvent = AlertEventTable[PhysicalError];
                        detail[0] = threshold[0];
                        break;
                    case Alert.ErrorRecovered:
                        usageEvent = AlertEventTable[PhysicalErrorRecovered];
                        detail[0] = threshold[1];
                        break;
                    case Alert.Warning:
                        usageEvent = AlertEventTable[PhysicalWarning];
                        detail[0] = threshold[2];
                        break;
                    default: //warningrecovered
                        usageEvent = AlertEventTable[PhysicalWarningRecovered];
                        detail[0] = threshold[3];
                        break;
                }
            }
            else if (MemType == DeviceType.Virtual) {
                switch (type) {
                    case Alert.Error:
                        usageEvent = AlertEventTable[VirtualError];
                        detail[0] = threshold[0];
                        break;
                    case Alert.ErrorRecovered:
                        usageEvent = AlertEventTable[VirtualErrorRecovered];
                        detail[0] = threshold[1];
                        break;
                    case Alert.Warning:
                        usageEvent = AlertEventTable[VirtualWarning];
                        detail[0] = threshold[2];
                        break;
                    default: //warningrecovered
                        usageEvent = AlertEventTable[VirtualWarningRecovered];
                        detail[0] = threshold[3];
                        break;
                }
            }
            else if (MemType == DeviceType.PageFile) {
                switch (type) {
                    case Alert.Error:
                        usageEvent = AlertEventTable[PageFileError];
                        detail[0] = threshold[0];
                        break;
                    case Alert.ErrorRecovered:
                        usageEvent = AlertEventTable[PageFileErrorRecovered];
                        detail[0] = threshold[1];
                        break;
                    case Alert.Warning:
                        usageEvent = AlertEventTable[PageFileWarning];
                        detail[0] = threshold[2];
                        break;
                    default: //warningrecovered
                        usageEvent = AlertEventTable[PageFileWarningRecovered];
                        detail[0] = threshold[3];
                        break;
                }
            }
            else {
                // An unknown device type is only traced; no alert is sent.
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "MemType Error");
                return;
            }

            ESM.AS.Common.Alert.Alert alert = new ESM.AS.Common.Alert.Alert(usageEvent.TrapName, usageEvent.EventID, EventSource, AlertType, EsmKind, DateTime.Now, usageEvent.DetailInfo, usageEvent.DealMethod, null, detail);

            bool returnValue;
            // AlertMode.All passes true for all three ReportEvent flags, while every other
            // non-None mode passes true only for the third.
            if (mode == AlertMode.All) {
                returnValue = alert.ReportEvent(true, true, true);
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "ReportEvent(true, true, true)");

            }
            else {
                returnValue = alert.ReportEvent(false, false, true);
                MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "ReportEvent(false, false, true)");
            }

            // A failed report is only logged; the caller gets no indication of it.
            if (returnValue == false) {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to ReportEvent. ErrorCode:0x{0:x} Ev:0x{1:x8} Size:{2} threshold:{3}", alert.ErrorCode, alert.EventID, detail[1], detail[0]);
            }
        }

        /// <summary>
        /// Reports an internal error for the device type, with the message as the only detail item.
        /// It uses the same flags as a non-All usage alert, and unknown device types are dropped
        /// without a trace entry.
        /// </summary>
        internal static void WriteGeneralEvent(DeviceType MemType, string message) {
            AlertEvent usageEvent = AlertEventTable[PhysicalInternalError];
            if (MemType == DeviceType.Physical) {
                usageEvent = AlertEventTable[PhysicalInternalError];
            }
            else if (MemType == DeviceType.Virtual) {
                usageEvent = AlertEventTable[VirtualInternalError];
            }
            else if (MemType == DeviceType.PageFile) {
                usageEvent = AlertEventTable[PageFileInternalError];
            }
            else {
                return;
            }
            object[] detail = new object[1] { message };
            ESM.AS.Common.Alert.Alert alert = new ESM.AS.Common.Alert.Alert(usageEvent.TrapName, usageEvent.EventID, EventSource, AlertType, EsmKind, DateTime.Now, usageEvent.DetailInfo, usageEvent.DealMethod, null, detail);

            bool returnValue = alert.ReportEvent(false, false, true);
            MemoryTraceLog.OutputLog(MemType, TraceLog.Trace, "ReportEvent(false, false, true)");

            if (returnValue == false) {
                MemoryTraceLog.OutputLog(MemType, TraceLog.Error, "Failed to ReportEvent. ErrorCode:0x{0:x} Ev:0x{1:x8} {2}", alert.ErrorCode, alert.EventID, message);
            }
        }


        /// <summary>
        /// Returns an empty table instead of throwing when the file is missing, unreadable or
        /// malformed. Other system exceptions are rethrown.
        /// </summary>
        internal static Dictionary<string, AlertEvent> GetAlertEventList(string pathForXml, int lcid) {
            Dictionary<string, AlertEvent> eventList = new Dictionary<string, AlertEvent>();
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external references such as DTDs are not fetched while loading.
            xmldoc.XmlResolver = null;
            try {
                xmldoc.Load(Environment.ExpandEnvironmentVariables(pathForXml));
            }
            catch (SystemException exception) {
                const DeviceType type = DeviceType.Physical;
                MemoryTraceLog.OutputLog(type, TraceLog.Error, "{0}:{1}", exception.GetType(), exception.Message);
                if (exception is System.Xml.XmlException ||
                    exception is ArgumentException ||
                    exception is System.IO.IOException ||
                    exception is UnauthorizedAccessException ||
                    exception is NotSupportedException ||
                    exception is System.Security.SecurityException) {
                    return eventList;
                }
                throw;
            }

            // A root with no children yields an empty table, so every later lookup by the senders
            // throws KeyNotFoundException.
            if (xmldoc.DocumentElement.ChildNodes.Count == 0) {
                MemoryTraceLog.OutputLog(DeviceType.Physical, TraceLog.Error, "Xml is abnormal.");
                return eventList;
            }
            // Only LCID 1041 selects the ja Content blocks; every other culture uses en.
            string useLang = "en";
            if (lcid == 1041) {
                useLang = "ja";
            }

            foreach (XmlNode node in xmldoc.DocumentElement.ChildNodes) {
                // Non-element children such as comments also reach this check and are skipped with
                // a warning that names them.
                if (node.Name.Equals("Event") == false) {
                    MemoryTraceLog.OutputLog(DeviceType.Physical, TraceLog.Warning, "unknown node name exists. {0}", node.Name);
                    continue;
                }
                string key;
                AlertEvent alertEvent;
                bool IsSuccess = XmlElementToAlertEvent((XmlElement)node, useLang, out key, out alertEvent);
                if (IsSuccess) {
                    // Add throws ArgumentException on a duplicate Key, and this method does not
                    // catch it.
                    eventList.Add(key, alertEvent);
                }
            }
            return eventList;
        }

        /// <summary>
        /// Flattens an Event's child elements into a name-to-text map, then requires Key, EventID,
        /// TrapName, DetailInfo and DealMethod. Any failure returns false with ev left null.
        /// </summary>
        private static bool XmlElementToAlertEvent(XmlElement element, string useLang, out string key, out AlertEvent ev) {
            key = null;
            ev = null;
            Dictionary<string, string> valueList = new Dictionary<string, string>();
            // Only element children are read; comments and text nodes are passed over.
            foreach (XmlElement node in element.SelectNodes("*")) {
                // Children of the matching-language Content join the same map as top-level
                // elements, so a same-named entry read later overwrites an earlier one. A Content
                // block in another language is stored as a single Content entry and never read.
                if (node.Name == "Content" && node.GetAttribute("xml:lang") == useLang) {
                    foreach (XmlElement childElement in node.SelectNodes("*")) {
                        valueList[childElement.Name] = childElement.InnerXml.Trim();
                    }
                }
                else {
                    // InnerXml keeps any nested markup as part of the stored text.
                    valueList[node.Name] = node.InnerXml.Trim();
                }
            }

            valueList.TryGetValue("Key", out key);
            if (String.IsNullOrEmpty(key)) {
                MemoryTraceLog.OutputLog(DeviceType.Physical, TraceLog.Warning, "Key element not exist");
                return false;
            }
            try {
                // EventID is read as hexadecimal, so "1F4" gives 500. A missing element throws
                // KeyNotFoundException, and bad or oversized text throws FormatException or
                // OverflowException; each of these becomes false.
                ev = new AlertEvent(Convert.ToUInt32(valueList["EventID"], 16), valueList["TrapName"], valueList["DetailInfo"], valueList["DealMethod"]);
            }
            catch (SystemException exception) {
                // Logged under Physical because the one table serves all device types.
                const DeviceType type = DeviceType.Physical;
                MemoryTraceLog.OutputLog(type, TraceLog.Error, "{0}:{1}", exception.GetType(), exception.Message);
                if (exception is ArgumentException || 
                    exception is FormatException || 
                    exception is OverflowException || 
                    exception is KeyNotFoundException) {
                    return false;
                }
                throw;
            }
            return true;
        }
    }
}
