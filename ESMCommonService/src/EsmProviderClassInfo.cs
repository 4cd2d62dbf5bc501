namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    /// <summary>
    /// One Class element of ESMCommon.xml: a provider class the service starts and stops
    /// </summary>
    internal class EsmProviderClassInfo
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="className">WMI class name</param>
        /// <param name="startMethodName">Start method name</param>
        /// <param name="stopMethodName">Stop method name</param>
        /// <param name="maxErrorCount">Maximum number of start tries</param>
        internal EsmProviderClassInfo( string className, string startMethodName, string stopMethodName, int maxErrorCount )
        {
            this.ClassName = className;
            this.StartMethodName = startMethodName;
            this.StopMethodName = stopMethodName;
            this.MaxErrorCount = maxErrorCount;
        }

        /// <summary>
        /// WMI class name
        /// </summary>
        internal string ClassName { get; private set; }

        /// <summary>
        /// Start method name
        /// </summary>
        internal string StartMethodName { get; private set; }

        /// <summary>
        /// Stop method name
        /// </summary>
        internal string StopMethodName { get; private set; }

        /// <summary>
        /// Maximum number of start tries
        /// </summary>
        internal int MaxErrorCount { get; private set; }
    }
}
