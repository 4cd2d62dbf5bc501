using System;
using System.Globalization;
using Microsoft.Win32;

namespace ESM.AS.Provider.Monitor
{
    /// <summary>
    /// Builds the monitor settings of one device.
    /// </summary>
    public static class MonitorSettingBuilder
    {
        /// <summary>
        /// Builds the settings of a device. Nothing is read here, so building never fails;
        /// every value is read from the registry when it is used.
        /// </summary>
        /// <param name="type">The kind of device.</param>
        /// <param name="index">The device index within its kind (0 when there is only one).</param>
        /// <returns>The settings of the device.</returns>
        public static MonitorSetting Build(DeviceType type, uint index)
        {
            return new MonitorSetting(type, index);
        }
    }

    /// <summary>
    /// The monitor settings of one device, kept in the registry under
    /// HKLM\SOFTWARE\CALTETIX\ESMAgent\Monitor\&lt;DeviceType&gt;\&lt;index&gt;.
    /// Each value is read again on every access, so a change applies without a restart.
    /// </summary>
    public class MonitorSetting
    {
        private readonly string key;
        private readonly MonitorThresholdSet thresholdSet;
        private readonly MonitorSharedSetting shared;

        internal MonitorSetting(DeviceType type, uint index)
        {
            key = MonitorRegistry.KeyOf(type, index);
            thresholdSet = new MonitorThresholdSet(key);
            shared = new MonitorSharedSetting(type);
        }

        /// <summary>
        /// 1 when the device is monitored, 0 when not (default 0).
        /// </summary>
        /// <exception cref="RegistryAccessException">The registry could not be accessed.</exception>
        public Int16 MonitorFlag
        {
            get { return (Int16)MonitorRegistry.Read(key, "MonitorFlag", 0); }
            set { MonitorRegistry.Write(key, "MonitorFlag", value); }
        }

        /// <summary>
        /// 1 when alerts are reported to every destination, 0 when only to the event log (default 0).
        /// </summary>
        /// <exception cref="RegistryAccessException">The registry could not be accessed.</exception>
        public Int16 ReportFlag
        {
            get { return (Int16)MonitorRegistry.Read(key, "ReportFlag", 0); }
            set { MonitorRegistry.Write(key, "ReportFlag", value); }
        }

        /// <summary>
        /// The thresholds of the device.
        /// </summary>
        public MonitorThresholdSet ThresholdSet
        {
            get { return thresholdSet; }
        }

        /// <summary>
        /// The settings shared by every device of the same kind.
        /// </summary>
        public MonitorSharedSetting Shared
        {
            get { return shared; }
        }
    }

    /// <summary>
    /// The settings shared by every device of one kind, kept in the registry under
    /// HKLM\SOFTWARE\CALTETIX\ESMAgent\Monitor\&lt;DeviceType&gt;.
    /// </summary>
    public class MonitorSharedSetting
    {
        /// <summary>The sampling interval used when none is set, in seconds.</summary>
        private const Int16 DefaultSampleInterval = 5;

        private readonly string key;

        internal MonitorSharedSetting(DeviceType type)
        {
            key = MonitorRegistry.KeyOf(type);
        }

        /// <summary>
        /// The sampling interval in seconds.
        /// </summary>
        /// <exception cref="RegistryAccessException">The registry could not be accessed.</exception>
        public Int16 SampleInterval
        {
            get { return (Int16)MonitorRegistry.Read(key, "SampleInterval", DefaultSampleInterval); }
            set { MonitorRegistry.Write(key, "SampleInterval", value); }
        }

        /// <summary>
        /// The default sampling interval in seconds.
        /// </summary>
        public Int16 SampleIntervalDefault
        {
            get { return DefaultSampleInterval; }
        }

        /// <summary>
        /// Which average is compared with the thresholds (default 0, the first one).
        /// </summary>
        /// <exception cref="RegistryAccessException">The registry could not be accessed.</exception>
        public int MonitorTarget
        {
            get { return (int)MonitorRegistry.Read(key, "MonitorTarget", 0); }
        }
    }

    /// <summary>
    /// Reads and writes the monitor values under the agent's registry key.
    /// </summary>
    internal static class MonitorRegistry
    {
        private const string MonitorKey = @"SOFTWARE\CALTETIX\ESMAgent\Monitor";

        /// <summary>
        /// Held while a key is open: Mono's registry loses values when threads share a key.
        /// </summary>
        private static readonly object registryLock = new object();

        internal static string KeyOf(DeviceType type)
        {
            return MonitorKey + @"\" + type.ToString();
        }

        internal static string KeyOf(DeviceType type, uint index)
        {
            return KeyOf(type) + @"\" + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a value, or returns the default when the key or the value is absent.
        /// </summary>
        internal static long Read(string key, string name, long defaultValue)
        {
            try
            {
                lock (registryLock)
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    object value = (regKey == null) ? null : regKey.GetValue(name);
                    return (value == null) ? defaultValue : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
            }
            catch (SystemException e)
            {
                throw new RegistryAccessException("Failed to read " + key + @"\" + name, e);
            }
        }

        /// <summary>
        /// Writes a value as a DWORD, creating the key when absent.
        /// </summary>
        internal static void Write(string key, string name, int value)
        {
            Write(key, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Writes a value as a QWORD, creating the key when absent.
        /// </summary>
        internal static void Write(string key, string name, long value)
        {
            Write(key, name, value, RegistryValueKind.QWord);
        }

        private static void Write(string key, string name, object value, RegistryValueKind kind)
        {
            try
            {
                lock (registryLock)
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
                {
                    regKey.SetValue(name, value, kind);
                }
            }
            catch (SystemException e)
            {
                throw new RegistryAccessException("Failed to write " + key + @"\" + name, e);
            }
        }
    }
}
