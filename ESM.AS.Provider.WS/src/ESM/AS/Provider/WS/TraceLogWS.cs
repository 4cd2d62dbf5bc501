using System;
using System.IO;
using Microsoft.Win32;
using ESM.AS.Common.TraceLog;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// Singleton wrapper around TraceLog. The log settings are read from the registry once, in the
    /// static constructor, so changing them takes a restart.
    /// </summary>
    public class TraceLogWS
    {
        /// <summary>
        /// LOG file's path。。<br />
        /// API(Initialize)の引数filePath=nullの時に使用する。<br />
        /// Default values : ESMDir\\log\\EsmProviderWs.log
        /// </summary>
        public static readonly string DEFAULT_LOG_OUTPUT_PATH = SoftWareInfomation.FILE_PATH + "\\log\\EsmProviderWs.log";
        /// <summary>
        /// LOG level<br />
        /// API(Initialize)の引数logLevel=0の時に使用する。
        /// </summary>
        public static readonly int DEFAULT_LOG_LEVEL = 3;
        /// <summary>
        /// maximum LOG file size（Bytes）。<br />
        /// Decide the value in accordance with SS3-1.1。<br />
        /// API(Initialize)の引数logSize=0の時に使用する。
        /// </summary>
        public static readonly uint DEFAULT_LOG_SIZE = 512000;
        /// <summary>
        /// maximum generation number。<br />
        /// API(Initialize)の引数generation=0の時に使用する。
        /// </summary>
        public static readonly int DEFAULT_GENERATION = 2;

        /// <summary>
        /// Own instance
        /// </summary>
        private static TraceLogWS log = new TraceLogWS();

        /// <summary>
        /// Instance to output log
        /// </summary>
        private static TraceLog traceLog;

        /// <summary>
        /// Path to save log file
        /// </summary>
        private static string filePath;

        /// <summary>
        /// Size of log file (Bytes)
        /// </summary>
        private static uint logSize;

        /// <summary>
        /// Log level
        /// </summary>
        private static int logLevel;

        /// <summary>
        /// Max number of log files
        /// </summary>
        private static int logGeneration;

        /// <summary>
        /// Read log settings from registry and prepare the log output
        /// </summary>
        static TraceLogWS()
        {
            // Each setting falls back to its own default on its own, so a partly filled Log\WS key
            // is allowed.
            filePath = ObtainLogFilePath();
            logSize = ObtainLogSize();
            logLevel = ObtainLogLevel();
            logGeneration = ObtainLogGeneration();
            traceLog = new TraceLog(filePath, logLevel, logSize, logGeneration);

            // The start message is written only when the log file does not exist yet, which is the
            // first run or a run after the file was removed.
            FileInfo log_file = new FileInfo(filePath);
            if (!log_file.Exists)
            {
                traceLog.OutputLog((int)ESM_SensorConfig.LogLevel.INFO, SoftWareInfomation.NAME + " is started.");
            }
        }

        /// <summary>
        /// private constructor for singleton
        /// </summary>
        protected TraceLogWS() { }

        /// <summary>
        /// Obtain own instance in accordance with singleton
        /// </summary>
        /// <returns>TraceLogWS instance</returns>
        public static TraceLogWS GetInstance()
        {
            return log;
        }

        /// <summary>
        /// ログを出力する。
        /// </summary>
        /// <param name="errorLevel">レベル</param>
        /// <param name="message">メッセージ</param>
        public void OutputLog(uint errorLevel, string message, ref LogLimit logLimit)
        {
            // Throttles repeated messages. Within NextUpdateCount of the last message that passed,
            // the message is demoted to level 5 instead of being dropped. Because LogLimit is a
            // struct passed by ref, the caller's copy keeps the timestamp.
            DateTime nexttime = logLimit.LastUpdate + logLimit.NextUpdateCount;
            DateTime now = DateTime.Now;

            // A new LogLimit starts at DateTime.MinValue, so its first message always passes at
            // full level.
            if (DateTime.Compare(now, nexttime) >= 0)
            {
                logLimit.LastUpdate = now;
            }
            else
            {
                errorLevel = (uint)ESM_SensorConfig.LogLevel.TRACE;
            }
            OutputLog(errorLevel, message);
        }

        /// <summary>
        ///  Output log
        /// </summary>
        /// <param name="errorLevel">Level</param>
        /// <param name="message">Message</param>
        public void OutputLog(uint errorLevel, string message)
        {
            traceLog.OutputLog((int)errorLevel, message);
        }

        /// <summary>
        /// Obtain file path of log from registry
        /// </summary>
        /// <returns>
        /// File path of log
        /// </returns>
        private static string ObtainLogFilePath()
        {
            RegistryKey subKey = null;
            try
            {
                subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\ESMAgent\\Log\\WS", false);
                if (subKey == null)
                {
                    return DEFAULT_LOG_OUTPUT_PATH;
                }

                // A missing FilePath value throws in ToString, and the catch returns the default.
                // Because ToString never returns null, the null check that follows never fires.
                string output_path = subKey.GetValue("FilePath").ToString();
                if (output_path == null)
                {
                    return DEFAULT_LOG_OUTPUT_PATH;
                }

                return output_path;
            }
            catch (Exception e)
            {
                return DEFAULT_LOG_OUTPUT_PATH;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Obtain LogSize from registry
        /// </summary>
        /// <returns>
        /// Size of log file (Bytes)
        /// </returns>
        private static uint ObtainLogSize()
        {
            RegistryKey subKey = null;
            try
            {
                subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\ESMAgent\\Log\\WS", false);
                if (subKey == null)
                {
                    return DEFAULT_LOG_SIZE;
                }


                // A non-DWORD or missing value throws, and the catch returns the default size. The
                // stored value is not checked for range.
                int value = (int)subKey.GetValue("MaxLogSize");

                //レジストリから返却されるデータはint型の為、uint型に変換して返却する
                return ConvertIntToUint(value);
            }
            catch (Exception e)
            {
                return DEFAULT_LOG_SIZE;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Obtain LogLevel from registry
        /// </summary>
        /// <returns>
        /// Log level
        /// </returns>
        private static int ObtainLogLevel()
        {
            RegistryKey subKey = null;
            try
            {
                subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\ESMAgent\\Log\\WS", false);
                if (subKey == null)
                {
                    return DEFAULT_LOG_LEVEL;
                }

                // The stored level is used as is, with no range check, including 0.
                return (int)subKey.GetValue("LogLevel");
            }
            catch (Exception e)
            {
                return DEFAULT_LOG_LEVEL;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Obtain logGeneration from registry
        /// </summary>
        /// <returns>
        /// Max number of log files
        /// </returns>
        private static int ObtainLogGeneration()
        {
            RegistryKey subKey = null;
            try
            {
                subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\CALTETIX\\ESMAgent\\Log\\WS", false);
                if (subKey == null)
                {
                    return DEFAULT_GENERATION;
                }

                return (int)subKey.GetValue("Generation");
            }
            catch (Exception e)
            {
                return DEFAULT_GENERATION;
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Dispose();
                }
            }
        }

        /// <summary>
        ///  Convert specified value into unsigned int value
        /// </summary>
        /// <param name="convertNumber">Convert value</param>
        /// <returns>Conversion result
        /// When conversion is successful; unsigned int value
        /// When conversion fail; uint MaxValue</returns>
        /// <exception cref="InvalidCastException">Casting value is invalid</exception>
        /// <exception cref="ArgumentNullException">Casting value is null</exception>
        /// <exception cref="FormatException">Conversion is not executed; Casting value is not one of base 2, base 8, base 10, base 16</exception>
        /// <exception cref="OverFlowException">Conversion result is out of range</exception>
        private static uint ConvertIntToUint(int convertNumber)
        {

            try
            {
                // Hex round-trip, so negative DWORDs map to large uint values. For example, -1
                // becomes 4294967295 and does not throw.
                string toStr = System.Convert.ToString(convertNumber, 16);

                return System.Convert.ToUInt32(toStr, 16);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
