/*
 * Exposes report-destination settings as WMI instances, one per destination identifier, and keeps
 * every setting in the registry under one subkey per identifier. The static constructor runs
 * first: it opens the base key, reads the hardware UUID once into a shared static, and loads one
 * instance per existing subkey into a shared static list. Create, Delete, Bind and Enumerate act
 * on that list. Each property getter and setter reads or writes a single registry value through
 * GetRegistry or SetRegistry. Each instance sets up its own trace log before it touches any
 * property, because every accessor writes to that log.
 */
using System;
using System.Timers;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Management.Instrumentation;
using System.Collections.Generic;
using System.Text;


namespace ESM.AS.Provider.ReportSetting
{
    /// <summary>
    /// RunInstaller lets the standard .NET installer tools run DefaultManagementInstaller, which
    /// registers this assembly's WMI schema.
    /// </summary>
    [RunInstaller(true)]
    public class MyInstaller : DefaultManagementInstaller
    {
        public MyInstaller()
            : base()
        {
        }
    }

    /// <summary>
    /// Each instance is one destination. Its key is DestinationGUID, and every other setting except
    /// SourceGUID is read from or written to HKLM at regKeyName plus that identifier.
    /// </summary>
    [ManagementEntity]
    public class ESM_ReportSetting : ESM.AS.Provider.GeneralInformation.ESM_Device
    {
        /// <summary>
        /// Used for writing LastSubscriptionTime. The six fractional digits keep microseconds in
        /// the stored text.
        /// </summary>
        private const string timeFormat = "yyyy/MM/dd HH:mm:ss.ffffff";
        /// <summary>
        /// Stands in for "no time stored". Constructors and the LastSubscriptionTime getter parse
        /// this value whenever a stored time is missing or unreadable.
        /// </summary>
        private const string minTime = "1900/01/01 00:00:00.000000";
        /// <summary>
        /// Registry.GetValue and SetValue need a full key name that begins with a root name, so
        /// this prefix goes before regKeyName. The CreateSubKey calls work relative to
        /// Registry.LocalMachine and leave it out.
        /// </summary>
        private const string hkeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        /// <summary>
        /// Relative path of the base key. Each destination's settings sit in a subkey named by its
        /// identifier.
        /// </summary>
        private const string regKeyName = @"SOFTWARE\CALTETIX\ESMAgent\ESM_ReportSetting\";

        /// <summary>
        /// Set by LogSetting in both constructors, before any property is used.
        /// </summary>
        private ESM.AS.Common.TraceLog.TraceLog log;
        /// <summary>
        /// Last segment of the registry path that GetRegistry and SetRegistry build, so it must be
        /// set before any setting is read or written.
        /// </summary>
        private string destinationGUID;
        /// <summary>
        /// Shared by all instances. The static constructor fills it once from WMI and it is never
        /// refreshed.
        /// </summary>
        private static string sourceGUID;

        /// <summary>
        /// In-memory set of instances behind Bind, Enumerate, Create and Delete. The static
        /// constructor creates it before anything else.
        /// </summary>
        private static System.Collections.Generic.List<ESM_ReportSetting> settingList;


        /// <summary>
        /// IPAddress property
        /// </summary>
        [ManagementConfiguration()]
        public string IPAddress
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get IPAddress.");
                // A stored empty string reads back as null. Together with the setter, this means
                // null and "" both read back as null.
                string val = this.GetRegistry<string>("IPAddress", null);
                if (!String.IsNullOrEmpty(val))
                {
                    return val;
                }
                return null;
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set IPAddress. " + value);
                // Null is written as an empty string, because a registry string value cannot hold
                // null.
                this.SetRegistry<string>("IPAddress", value == null ? "" : value, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Port property
        /// </summary>
        [ManagementConfiguration()]
        public int Port
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get Port.");
                // -1 is returned when no Port value has been stored. The one-argument constructor
                // also writes -1 as the default.
                return this.GetRegistry<int>("Port", -1);
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set Port. {0}", value);
                this.SetRegistry<int>("Port", value, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Destination URI property
        /// </summary>
        [ManagementConfiguration]
        public string DestinationURI
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get DestinationURI.");
                // Same rule as IPAddress: an empty stored value reads back as null.
                string val = this.GetRegistry<string>("DestinationURI", null);
                if (!String.IsNullOrEmpty(val))
                {
                    return val;
                }
                return null;
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set DestinationURI. " + value);
                this.SetRegistry<string>("DestinationURI", value == null ? "" : value, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Destination GUID proterty
        /// </summary>
        [ManagementKey()]
        public string DestinationGUID
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get DestinationGUID.");
                // Returns the cached field without reading the registry, so Bind can match entries
                // even when their key cannot be read.
                return this.destinationGUID;
            }
            private set
            {
                // Only the one-argument constructor calls this setter. The field is set before the
                // key is created, so a failure below is only logged and later reads and writes
                // still use this identifier's path.
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set DestinationGUID. " + value);
                this.destinationGUID = value;
                try
                {
                    // Create new RegistryKey
                    Microsoft.Win32.RegistryKey newKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKeyName + this.destinationGUID);
                    // Close RegistryKey
                    newKey.Close();
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at setting DestinationGUIDMessage: " + ane.Message + " StackTrace: " + ane.StackTrace);
                }
                catch (System.Security.SecurityException se)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "A SecurityException occurred at setting DestinationGUIDMessage: " + se.Message + " StackTrace: " + se.StackTrace);
                }
                catch (System.ArgumentException ae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at setting DestinationGUIDMessage: " + ae.Message + " StackTrace: " + ae.StackTrace);
                }
                catch (System.ObjectDisposedException ode)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ObjectDisposedException occurred at setting DestinationGUIDMessage: " + ode.Message + " StackTrace: " + ode.StackTrace);
                }
                catch (System.UnauthorizedAccessException uae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An UnauthorizedAccessException occurred at setting DestinationGUIDMessage: " + uae.Message + " StackTrace: " + uae.StackTrace);
                }
                catch (System.IO.IOException ioe)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An IOException occurred at setting DestinationGUIDMessage: " + ioe.Message + " StackTrace: " + ioe.StackTrace);
                }
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Finish setting DestinationGUID.");
            }
        }

        /// <summary>
        /// Source GUID proterty
        /// </summary>
        [ManagementProbe()]
        public string SourceGUID
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get SourceGUID.");
                // The value is empty when the static constructor returned early because the base
                // key could not be opened, or when the WMI query failed.
                if (String.IsNullOrEmpty(ESM_ReportSetting.sourceGUID))
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "SourceGUID is null because a ManagementException occurred.");
                }

                return ESM_ReportSetting.sourceGUID;
            }
        }

        /// <summary>
        /// Last received subscribed time proterty
        /// </summary>
        [ManagementConfiguration]
        public DateTime LastSubscriptionTime
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get LastSubscriptionTime.");
                // Starts at minTime, so every failure path below returns 1900/01/01.
                DateTime timeData = DateTime.Parse(ESM_ReportSetting.minTime);
                try
                {
                    // When no value is stored, minTime formatted with timeFormat is returned, so
                    // TryParse still succeeds and returns minTime.
                    string val = this.GetRegistry<string>("LastSubscriptionTime", DateTime.Parse(ESM_ReportSetting.minTime).ToString(ESM_ReportSetting.timeFormat, System.Globalization.CultureInfo.InvariantCulture));
                    // TryParse uses the current culture. A stored string that ends in an offset
                    // such as "+09:00" is converted to local time.
                    if (DateTime.TryParse(val, out timeData))
                    {
                        this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "TryParse success.");
                    }
                    else
                    {
                        this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Warning, "TryParse failed.");
                        // Text that cannot be parsed falls back to minTime, so callers never see
                        // an exception from this getter.
                        timeData = DateTime.Parse(ESM_ReportSetting.minTime);
                    }
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at parsing DateTime. Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
                    timeData = DateTime.Parse(ESM_ReportSetting.minTime);
                }
                catch (System.FormatException fe)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at parsing DateTime. Message: " + fe.Message + " StackTrace: " + fe.StackTrace);
                    timeData = DateTime.Parse(ESM_ReportSetting.minTime);
                }
                return timeData;
            }
            set
            {
                // Compares against what the registry holds now, so ReportFlag is raised only by a
                // real change. For example, writing the time that is already stored leaves the
                // flag unchanged.
                if (value != this.LastSubscriptionTime)
                {
                    ReportFlag = true;
                }
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set LastSubscriptionTime. " + value.ToString(ESM_ReportSetting.timeFormat, System.Globalization.CultureInfo.InvariantCulture));
                // The offset comes from the value's Kind. A UTC value gets offset zero, which the
                // "+00;-00" format writes as "+00:00". Local and unspecified values get the
                // machine's local offset.
                DateTimeOffset timeVal = new DateTimeOffset(value);
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get offset." + value.ToString(ESM_ReportSetting.timeFormat, System.Globalization.CultureInfo.InvariantCulture) + timeVal.Offset.Hours.ToString("+00;-00", System.Globalization.CultureInfo.InvariantCulture) + ":" + Math.Abs(timeVal.Offset.Minutes).ToString("00", System.Globalization.CultureInfo.InvariantCulture));
                // The value is stored as text in timeFormat with the local offset appended. For
                // example, an offset of +9 hours becomes "+09:00" and one of -3:30 "-03:30", giving
                // "…HH:mm:ss.ffffff+09:00". The getter reads it back with DateTime.TryParse.
                this.SetRegistry<string>("LastSubscriptionTime", value.ToString(ESM_ReportSetting.timeFormat, System.Globalization.CultureInfo.InvariantCulture) + timeVal.Offset.Hours.ToString("+00;-00", System.Globalization.CultureInfo.InvariantCulture) + ":" + Math.Abs(timeVal.Offset.Minutes).ToString("00", System.Globalization.CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// ReportFlag property
        /// </summary>
        [ManagementConfiguration]
        public bool ReportFlag
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get ReportFlag.");
                // Any nonzero DWORD reads as true. The setter only writes 1 or 0.
                return this.GetRegistry<int>("ReportFlag", 0) != 0 ? true : false;
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set ReportFlag. {0}", value);
                this.SetRegistry<int>("ReportFlag", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Subscription interval proterty
        /// </summary>
        [ManagementConfiguration()]
        public uint SubscriptionInterval
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get SubscriptionInterval.");

                uint val = 0;
                int valInt = this.GetRegistry<int>("SubscriptionInterval", 0);
                try
                {
                    // Reinterprets the stored signed DWORD as unsigned without a range check. For
                    // example, a stored -1 reads as 4294967295, and 600 reads as 600.
                    val = BitConverter.ToUInt32(BitConverter.GetBytes(valInt), 0);
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at getting SubscriptionInterval. Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
                    val = 0;
                }
                catch (System.ArgumentOutOfRangeException aoore)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentOutOfRangeException occurred at getting SubscriptionInterval. Message: " + aoore.Message + " StackTrace: " + aoore.StackTrace);
                    val = 0;
                }
                catch (System.ArgumentException ae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at getting SubscriptionInterval. Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
                    val = 0;
                }
                return val;
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set SubscriptionInterval. {0}", value);
                int val = 0;
                try
                {
                    // The reverse bit copy lets a uint be stored as a DWORD. For example,
                    // 4294967295 is stored as -1, and the getter turns it back into 4294967295.
                    val = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at setting SubscriptionInterval. Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
                }
                catch (System.ArgumentOutOfRangeException aoore)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentOutOfRangeException occurred at setting SubscriptionInterval. Message: " + aoore.Message + " StackTrace: " + aoore.StackTrace);
                }
                catch (System.ArgumentException ae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at setting SubscriptionInterval. Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
                }
                this.SetRegistry<int>("SubscriptionInterval", val, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Alert suppression time proterty
        /// </summary>
        [ManagementConfiguration()]
        public uint AlertSuppressionTime
        {
            get
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Get AlertSuppressionTime.");

                uint val = 0;
                int valInt = this.GetRegistry<int>("AlertSuppressionTime", 0);
                try
                {
                    // Same bit reinterpretation as SubscriptionInterval. 0 is returned when no
                    // value is stored.
                    val = BitConverter.ToUInt32(BitConverter.GetBytes(valInt), 0);
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at getting AlertSuppressionTime. Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
                }
                catch (System.ArgumentOutOfRangeException aoore)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentOutOfRangeException occurred at getting AlertSuppressionTime. Message: " + aoore.Message + " StackTrace: " + aoore.StackTrace);
                }
                catch (System.ArgumentException ae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at getting AlertSuppressionTime. Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
                }
                return val;
            }
            set
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Set AlertSuppressionTime. {0}", value);
                int val = 0;
                try
                {
                    // Same unsigned-to-signed bit copy as SubscriptionInterval, so values above
                    // int.MaxValue round-trip.
                    val = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
                }
                catch (System.ArgumentNullException ane)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at setting AlertSuppressionTime. Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
                }
                catch (System.ArgumentOutOfRangeException aoore)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentOutOfRangeException occurred at setting AlertSuppressionTime. Message: " + aoore.Message + " StackTrace: " + aoore.StackTrace);
                }
                catch (System.ArgumentException ae)
                {
                    this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at setting AlertSuppressionTime. Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
                }
                // val stays 0 if the conversion above threw, so 0 is written in that case.
                this.SetRegistry<int>("AlertSuppressionTime", val, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// static constructor
        /// </summary>
        static ESM_ReportSetting()
        {
            // The list is created before anything can fail, so Create, Bind and Enumerate still
            // work on an empty list when the steps below return early.
            ESM_ReportSetting.settingList = new System.Collections.Generic.List<ESM_ReportSetting>();
            string[] existRegNames = null;
            try
            {
                // create ESM_ReportSetting RegistryKey
                Microsoft.Win32.RegistryKey newKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ESM_ReportSetting.regKeyName);
                // Each existing subkey name is taken as the identifier of a previously created
                // destination.
                existRegNames = newKey.GetSubKeyNames();
                newKey.Close();
            }
            catch (System.ArgumentNullException)
            {
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
            // If the base key could not be opened or created, the list stays empty and SourceGUID
            // is never looked up.
            if (existRegNames == null)
            {
                return;
            }

            // Get SourceGUID
            try
            {
                string query = "SELECT * FROM Win32_ComputerSystemProduct";
                // Queries the local root\cimv2 namespace.
                ManagementScope Scope = new ManagementScope("\\root\\cimv2");
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, new ObjectQuery(query)))
                {
                    foreach (ManagementObject o in Searcher.Get())
                    {
                        // If the query returns several objects, the UUID of the last one is kept.
                        ESM_ReportSetting.sourceGUID = o["UUID"].ToString();
                    }
                }
            }
            catch (ManagementException)
            {
            }

            // Fill the list with ESM_ReportSetting
            foreach (string reg in existRegNames)
            {
                // Uses the two-argument constructor, so values already stored in the registry are
                // loaded as they are and not overwritten with defaults.
                ESM_ReportSetting.settingList.Add(new ESM_ReportSetting(reg, true));
            }
        }


        /// <summary>
        /// Constructor with a key
        /// </summary>
        /// <param name="_destinationGUID"></param>
        public ESM_ReportSetting(string _destinationGUID)
            : base()
        {
            // Log Setting
            this.LogSetting();
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "This Constractor has one argument.");

            // The identifier must be set first, because each setter below builds its registry path
            // from destinationGUID. This call also creates the subkey.
            this.DestinationGUID = _destinationGUID;
            this.IPAddress = "";
            this.Port = -1;
            this.DestinationURI = "";
            // ReportFlag is written as false before LastSubscriptionTime, so the flag turns true
            // only if the time setter finds a stored time different from minTime.
            this.ReportFlag = false;
            this.LastSubscriptionTime = DateTime.Parse(ESM_ReportSetting.minTime);
            this.SubscriptionInterval = 0;
            // Every new destination starts with 600 as its suppression time and 0 as its interval.
            this.AlertSuppressionTime = 600;
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Constractor of Creating Registry end.");
        }

        /// <summary>
        /// Constractor for Static constractor
        /// </summary>
        /// <param name="_destinationGUID"></param>
        /// <param name="dummy"></param>
        public ESM_ReportSetting(string _destinationGUID, bool dummy)
            : base()
        {
            // Log Setting
            this.LogSetting();
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "This Constractor has two arguments.");

            // Writes only the field. This skips the subkey creation and the default values that
            // the private DestinationGUID setter and the one-argument constructor would write.
            this.destinationGUID = _destinationGUID;
        }

        /// <summary>
        /// Static Create method
        /// </summary>
        /// <param name="DestinationGUID">For management scope</param>
        [ManagementTask]
        public static void Create(string DestinationGUID)
        {
            // Null or empty identifiers are ignored, because they would resolve to the base key
            // itself.
            if (String.IsNullOrEmpty(DestinationGUID))
            {
                return;
            }
            // A second Create with the same identifier keeps the entry and its stored settings.
            if (Bind(DestinationGUID) != null)
            {
                return;
            }
            // The one-argument constructor creates the subkey and writes every default before the
            // instance is added to the list.
            ESM_ReportSetting newReportSetting = new ESM_ReportSetting(DestinationGUID);
            ESM_ReportSetting.settingList.Add(newReportSetting);
        }

        /// <summary>
        /// Static Delete method
        /// </summary>
        /// <param name="DestinationGUID"></param>
        [ManagementTask]
        public static void Delete(string DestinationGUID)
        {
            if (String.IsNullOrEmpty(DestinationGUID))
            {
                return;
            }
            try
            {
                // CreateSubKey opens the base key with write access, creating it if needed, which
                // DeleteSubKeyTree requires.
                using (Microsoft.Win32.RegistryKey newKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ESM_ReportSetting.regKeyName))
                {
                    // If no subkey with this name exists, DeleteSubKeyTree throws
                    // ArgumentException. That exception is caught below, so deleting an unknown
                    // identifier is silent.
                    newKey.DeleteSubKeyTree(DestinationGUID);
                    newKey.Close();
                }
            }
            catch (System.ArgumentNullException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (System.ArgumentException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
            // The list entry is removed even when the registry delete failed. Every entry whose
            // field equals the identifier is removed.
            ESM_ReportSetting.settingList.RemoveAll((ESM_ReportSetting s) => { return s.destinationGUID == DestinationGUID; });
        }

        /// <summary>
        /// Static Bind method
        /// </summary>
        /// <param name="DestinationGUID"></param>
        /// <returns>This object.</returns>
        [ManagementBind()]
        public static ESM_ReportSetting Bind(string DestinationGUID)
        {
            // Linear search by exact string match. Returns null when no instance has this
            // identifier, which Create relies on.
            return ESM_ReportSetting.settingList.Find((ESM_ReportSetting s) => { return s.DestinationGUID == DestinationGUID; });
        }

        /// <summary>
        /// Static Enumerate method
        /// </summary>
        /// <returns>This object list.</returns>
        [ManagementEnumerator()]
        public static IEnumerable<ESM_ReportSetting> Enumerate()
        {
            // Returns the live shared list, not a copy.
            return ESM_ReportSetting.settingList;
        }


        /// <summary>
        /// Get Registry method
        /// </summary>
        /// <param name="regName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private T GetRegistry<T>(string regName, T defaultValue)
        {
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Start GetRegistry Method.");
            T retVal;
            try
            {
                // Registry.GetValue returns defaultValue when the named value is missing. The
                // result is cast to T, so the stored value kind must match T: DWORD values for
                // int, string values for string.
                retVal = (T)Microsoft.Win32.Registry.GetValue(ESM_ReportSetting.hkeyLocalMachine + ESM_ReportSetting.regKeyName + this.destinationGUID, regName, defaultValue);
            }
            catch (System.Security.SecurityException se)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "A SecurityException occurred at getting " + regName + "Message: " + se.Message + " StackTrace: " + se.StackTrace);
                retVal = defaultValue;
            }
            catch (System.IO.IOException ioe)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An IOException occurred at getting " + regName + "Message: " + ioe.Message + " StackTrace: " + ioe.StackTrace);
                retVal = defaultValue;
            }
            catch (System.ArgumentException ae)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at getting " + regName + "Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
                retVal = defaultValue;
            }
            // Logged at Debug level. Failures above are logged as errors and the default value is
            // returned.
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Debug, "Finish getting " + regName + ".Value: {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Set Registry method
        /// </summary>
        /// <param name="regName"></param>
        /// <param name="setValue"></param>
        private void SetRegistry<T>(string regName, T setValue, Microsoft.Win32.RegistryValueKind kind)
        {
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Start SetRegistry Method.");
            try
            {
                // Registry.SetValue creates the destination's key if it does not yet exist.
                // Failures are only logged, so callers cannot tell whether the write succeeded.
                Microsoft.Win32.Registry.SetValue(ESM_ReportSetting.hkeyLocalMachine + ESM_ReportSetting.regKeyName + this.destinationGUID, regName, setValue, kind);
            }
            catch (System.ArgumentNullException ane)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentNullException occurred at setting " + regName + "Message: " + ane.Message + " StackTrace: " + ane.StackTrace);
            }
            catch (System.ArgumentException ae)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An ArgumentException occurred at setting " + regName + "Message: " + ae.Message + " StackTrace: " + ae.StackTrace);
            }
            catch (System.UnauthorizedAccessException uae)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "An UnauthorizedAccessException occurred at setting " + regName + "Message: " + uae.Message + " StackTrace: " + uae.StackTrace);
            }
            catch (System.Security.SecurityException se)
            {
                this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Error, "A SecurityException occurred at setting " + regName + "Message: " + se.Message + " StackTrace: " + se.StackTrace);
            }
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Debug, "Finish setting " + regName + ".");
        }

        /// <summary>
        /// Log setting method
        /// </summary>
        private void LogSetting()
        {
            // Stays null if the config constructor throws one of the caught exceptions. This leads
            // to the fallback log below.
            ESM.AS.Common.EsmUtil.TraceLogConfig logSettings = null;
            try
            {
                logSettings = new ESM.AS.Common.EsmUtil.TraceLogConfig("ReportSetting");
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
            if (logSettings == null)
            {
                // Fallback log. Its arguments sit in the same positions as FilePath, LogLevel,
                // MaxLogSize and Generation in the configured branch.
                this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\ReportSetting.log", 3, 512000, 2);
            }
            else
            {
                if (logSettings.IsValid)
                {
                    // Used only when the "ReportSetting" config loaded and reports IsValid.
                    // Otherwise the same fallback as above is used.
                    this.log = new ESM.AS.Common.TraceLog.TraceLog(logSettings.FilePath, logSettings.LogLevel, logSettings.MaxLogSize, logSettings.Generation);
                }
                else
                {
                    this.log = new ESM.AS.Common.TraceLog.TraceLog("%EsmDir%\\log\\ReportSetting.log", 3, 512000, 2);
                }
            }
            this.log.OutputLog(ESM.AS.Common.TraceLog.TraceLog.Trace, "Fisnish log settings.");
        }
    }
}
