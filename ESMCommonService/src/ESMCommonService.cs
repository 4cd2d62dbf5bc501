[assembly: System.Runtime.CompilerServices.InternalsVisibleTo( "ESM.Tests" )]

namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    using ESM.AS.Common.TraceLog;
    using ESM.AS.Service.ESMCommonService.Fallback;
    using System;
    using System.Globalization;
    using System.Management;
    using System.ServiceProcess;
    using System.Threading;

    /// <summary>
    /// ESMCommonService: runs the fallback check and starts the monitoring of the provider classes listed in
    /// ESMCommon.xml through WMI; stops them when the service stops.
    /// </summary>
    internal class ESMCommonService : ServiceBase
    {
        /// <summary>
        /// WMI namespace of the ESM providers (the value of SoftWareInfomation.ESM_NAME_SPACE)
        /// </summary>
        private const string esmNameSpace = "root/ESMPRO/AS";

        /// <summary>
        /// Wait between two tries of a start method
        /// </summary>
        private const int retryIntervalMilliseconds = 1000;

        /// <summary>
        /// Settings read at start
        /// </summary>
        private XmlSettings settings;

        /// <summary>
        /// Thread that runs the fallback check and the start methods
        /// </summary>
        internal Thread StartThread { get; private set; }

        /// <summary>
        /// Set when the service stops; ends the tries of the start thread
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent( false );

        /// <summary>
        /// ctor
        /// </summary>
        internal ESMCommonService()
        {
            this.ServiceName = "ESMCommonService";
        }

        /// <summary>
        /// Entry point
        /// </summary>
        internal static void Main()
        {
            ServiceBase.Run( new ESMCommonService() );
        }

        /// <summary>
        /// Starts the fallback check and the providers on a thread, so that the start is not held up.
        /// </summary>
        /// <param name="args">unused</param>
        protected override void OnStart( string[] args )
        {
            LogUtil.Logger.OutputLog( TraceLog.Information, "ESMCommonService start." );
            this.stopEvent.Reset();
            this.StartThread = new Thread( this.StartProviders );
            this.StartThread.Start();
        }

        /// <summary>
        /// Ends the start thread and calls the stop method of each class.
        /// </summary>
        protected override void OnStop()
        {
            LogUtil.Logger.OutputLog( TraceLog.Information, "ESMCommonService stop." );
            this.stopEvent.Set();
            if ( this.StartThread != null )
            {
                this.StartThread.Join();
            }
            if ( this.settings != null && this.settings.IsValid )
            {
                foreach ( EsmProviderClassInfo info in this.settings.ClassList )
                {
                    this.CallProviderMethod( info.ClassName, info.StopMethodName );
                }
            }
            LogUtil.Logger.OutputLog( TraceLog.Information, "ESMCommonService stopped." );
        }

        /// <summary>
        /// Reads ESMCommon.xml, runs the fallback check when asked, then calls each class's start method, trying up
        /// to MaxErrorCount times.
        /// </summary>
        private void StartProviders()
        {
            this.settings = XmlUtil.AnalyzeEsmcommonXml();

            if ( this.settings.IsCallFallback )
            {
                try
                {
                    uint result = new FallbackMonitor().Monitoring();
                    LogUtil.Logger.OutputLog( TraceLog.Information, "Fallback monitoring ended. RETURN=[{0}]", result );
                }
                catch ( Exception e )
                {
                    LogUtil.Logger.OutputLog( TraceLog.Error, "Fallback monitoring failed.\n{0}\n{1}", e.Message, e.StackTrace );
                }
            }

            if ( !this.settings.IsValid )
            {
                LogUtil.Logger.OutputLog( TraceLog.Error, "ESMCommon.xml is invalid. No provider class is started." );
                return;
            }

            foreach ( EsmProviderClassInfo info in this.settings.ClassList )
            {
                bool started = false;
                for ( int tries = 1; tries <= info.MaxErrorCount && !started; tries++ )
                {
                    if ( tries > 1 && this.stopEvent.WaitOne( retryIntervalMilliseconds ) )
                    {
                        return;
                    }
                    started = this.CallProviderMethod( info.ClassName, info.StartMethodName );
                }
                if ( !started )
                {
                    LogUtil.Logger.OutputLog( TraceLog.Error, "{0}.{1} failed {2} times. It is not started.", info.ClassName, info.StartMethodName, info.MaxErrorCount );
                }
            }
        }

        /// <summary>
        /// Calls a method of a provider class through WMI: on the class for a static method, else on its singleton.
        /// </summary>
        /// <param name="className">WMI class name</param>
        /// <param name="methodName">Method name</param>
        /// <returns>true when the method returned 0</returns>
        private bool CallProviderMethod( string className, string methodName )
        {
            try
            {
                object ret;
                try
                {
                    ret = new ManagementClass( esmNameSpace + ":" + className ).InvokeMethod( methodName, null );
                }
                catch ( ManagementException e )
                {
                    if ( e.ErrorCode != ManagementStatus.InvalidMethod )
                    {
                        throw;
                    }
                    // An instance method is called on the singleton.
                    ret = new ManagementObject( esmNameSpace + ":" + className + "=@" ).InvokeMethod( methodName, null );
                }
                uint result = Convert.ToUInt32( ret, CultureInfo.InvariantCulture );
                LogUtil.Logger.OutputLog( result == 0 ? TraceLog.Information : TraceLog.Error, "{0}.{1} returned {2}.", className, methodName, result );
                return result == 0;
            }
            catch ( Exception e )
            {
                // A failure of WMI or of the provider host counts as a failed call; the service keeps running.
                LogUtil.Logger.OutputLog( TraceLog.Error, "{0}.{1} failed. {2}: {3}", className, methodName, e.GetType().Name, e.Message );
                return false;
            }
        }
    }
}
