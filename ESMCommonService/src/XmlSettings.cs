namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    using System.Collections.Generic;

    /// <summary>
    /// Result of the analysis of ESMCommon.xml
    /// </summary>
    internal class XmlSettings
    {
        /// <summary>
        /// ctor
        /// </summary>
        internal XmlSettings()
        {
            this.IsValid = false;
            // Without a StartFallback element the fallback check runs
            this.IsCallFallback = true;
            this.ClassList = new List<EsmProviderClassInfo>();
        }

        /// <summary>
        /// true when the whole file was analyzed
        /// </summary>
        internal bool IsValid { get; set; }

        /// <summary>
        /// true when the fallback check is to run
        /// </summary>
        internal bool IsCallFallback { get; set; }

        /// <summary>
        /// Provider classes to start
        /// </summary>
        internal List<EsmProviderClassInfo> ClassList { get; private set; }
    }
}
