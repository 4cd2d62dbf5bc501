using System;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using ESM.AS.Common;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Product name, paths, version and log throttle intervals. The static values are fixed when
    /// the class is first used.
    /// </summary>
    public static class SoftWareInfomation
    {
        /// <summary>
        /// ProductNameJp
        /// </summary>
        private const string NAME_JP = "ESMPRO/ServerAgentService for Workstation";

        /// <summary>
        /// ProductNameEn 
        /// </summary>
        private const string NAME_EN = "CALTETIX ESMPRO AgentService for Workstation";

        /// <summary>
        /// SS3 namespace
        /// </summary>
        public const string ESM_NAME_SPACE = "root/ESMPRO/AS";

        /// <summary>
        /// Environment variable of the installation folder
        /// </summary>
        private const string ENVIRONMENTAL_VARIABLES_NAME = "%EsmDir%";

        /// <summary>
        /// Installation file absolute path
        /// </summary>
        public static readonly string FILE_PATH = Environment.ExpandEnvironmentVariables(ENVIRONMENTAL_VARIABLES_NAME);

        /// <summary>
        /// Alert file path (Jp)
        /// </summary>
        public static readonly string ALERT_FILE_JA = FILE_PATH + "\\bin\\WS\\AlertFiles\\ja\\AlertTable.csv";

        /// <summary>
        /// Alert file path (En)
        /// </summary>
        public static readonly string ALERT_FILE_EN = FILE_PATH + "\\bin\\WS\\AlertFiles\\en\\AlertTable.csv";

        /// <summary>
        /// OS Locale  type
        /// </summary>
        private static readonly int localeID = CultureInfo.CurrentCulture.LCID;

        /// <summary>
        /// Version
        /// </summary>
        public static readonly string VERSION = GetVersionInfo();

        /// <summary>
        /// OS Locale  id
        /// </summary>
        public enum LocaleID
        {
            /// <summary>
            /// en
            /// </summary>
            en = 0x409,
            /// <summary>
            /// ja
            /// </summary>
            ja = 0x411,
            /// <summary>
            /// unknown
            /// </summary>
            Unknown = int.MinValue
        }

        /// <summary>
        /// presence log limits update registry
        /// </summary>
        public static readonly TimeSpan LOG_LIMIT_UPDATE_INSTANCE = new TimeSpan(1, 0, 0);

        /// <summary>
        /// presence log limits update thresholds
        /// </summary>
        public static readonly TimeSpan LOG_LIMIT_UPDATE_THRESHOLD = new TimeSpan(1, 0, 0);

        /// <summary>
        /// presence log limits send alert
        /// </summary>
        public static readonly TimeSpan LOG_LIMIT_SEND_ALERT = new TimeSpan(0, 30, 0);

        /// <summary>
        /// presence log limits update
        /// </summary>
        public static readonly TimeSpan LOG_LIMIT_UPDATE = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Get version from FileInfo
        /// </summary>
        /// <returns>
        /// Invarsion value
        /// </returns>
        private static string GetVersionInfo()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // FileVersionInfo reads the product version of the executing assembly file. Any
                // failure gives "Unknown" so that type initialization does not fail.
                FileVersionInfo ver = FileVersionInfo.GetVersionInfo(assembly.Location);
                return ver.ProductVersion;
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// OSの言語を判定する
        /// </summary>
        public static LocaleID LocalID
        {
            get
            {
                // Only the Japanese LCID selects Japanese. Every other locale, including ones not
                // listed in LocaleID, falls back to English.
                if (localeID == (int)LocaleID.ja)
                {
                    return LocaleID.ja;
                }

                return LocaleID.en;
            }
        }

        /// <summary>
        /// 各OS対応した製品名称を取得する。
        /// </summary>
        public static string NAME
        {
            get
            {
                if (LocalID == LocaleID.ja)
                {
                    return NAME_JP;
                }

                return NAME_EN;
            }
        }
    }
}
