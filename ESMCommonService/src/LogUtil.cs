namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    using ESM.AS.Common.EsmUtil;
    using ESM.AS.Common.TraceLog;
    using System;

    /// <summary>
    /// Trace log of the service
    /// </summary>
    internal static class LogUtil
    {
        /// <summary>
        /// Trace log
        /// </summary>
        private static TraceLog logObj;

        /// <summary>
        /// Guards the creation
        /// </summary>
        private static readonly object sync = new object();

        /// <summary>
        /// Name of the log settings key
        /// </summary>
        private const string TRAGE_LOG_REGISTRY_PATH = @"ESMCommonService";
        private const string TRAGE_LOG_FILE_PATH = @"%EsmDir%\log\ESMCommonService.log";     // log file path
        private const int TRAGE_LOG_LOGLEVEL = 3;           // log level
        private const int TRAGE_LOG_GENERATION = 2;         // generations
        private const uint TRAGE_LOG_MAXLOGSIZE = 512000;   // size of one file (bytes)

        /// <summary>
        /// Trace log of the service
        /// </summary>
        internal static TraceLog Logger
        {
            get
            {
                lock ( sync )
                {
                    if ( logObj == null )
                    {
                        TraceLogConfig cfg = new TraceLogConfig( TRAGE_LOG_REGISTRY_PATH );
                        if ( cfg.IsValid )
                        {
                            logObj = new TraceLog( cfg.FilePath, cfg.LogLevel, cfg.MaxLogSize, cfg.Generation );
                        }
                        else
                        {
                            logObj = new TraceLog( Environment.ExpandEnvironmentVariables( TRAGE_LOG_FILE_PATH ), TRAGE_LOG_LOGLEVEL, TRAGE_LOG_MAXLOGSIZE, TRAGE_LOG_GENERATION );
                        }
                    }
                    return logObj;
                }
            }
        }
    }
}
