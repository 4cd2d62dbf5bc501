/*
 * Reads the common settings XML file and turns it into an XmlSettings result. AnalyzeEsmcommonXml
 * loads the file from a fixed path with environment variables expanded and external entity
 * resolution off. It reads the first StartFallback element as a flag, then requires exactly one
 * Provider element and builds an EsmProviderClassInfo from each Class child that has all four
 * required fields. Each failure is logged and returns the partly filled result early, and only a
 * full pass sets IsValid.
 */
namespace ESM.AS.Service.ESMCommonService.ServiceMain
{
    using ESM.AS.Common.TraceLog;
    using System;
    using System.Globalization;
    using System.Xml;

    /// <summary>
    /// 設定用Util
    /// </summary>
    internal static class XmlUtil
    {
        /// <summary>
        /// Xmlファイルパス
        /// </summary>
        private const string pathForXml = @"%EsmDir%\bin\ESMCommon.xml";
        
        /// <summary>
        /// フォールバック起動要素名
        /// </summary>
        private const string fallBackTagName = "StartFallback";
        
        /// <summary>
        /// プロバイダ要素名
        /// </summary>
        private const string providerTagName = "Provider";
        
        /// <summary>
        /// クラス要素名
        /// </summary>
        private const string classTagName = "Class";

        /// <summary>
        /// EsmCommonのXmlファイル解析
        /// </summary>
        /// <returns>Xml解析結果</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage( "Microsoft.Security", "CA3075:InsecureDTDProcessingInXML", Justification = "No third-party contents ." )]
        internal static XmlSettings AnalyzeEsmcommonXml()
        {
            LogUtil.Logger.OutputLog( TraceLog.Trace, "start AnalyzeEsmcommonXml." );

            // This one object is returned on every path, so callers must check IsValid. Values set
            // before an early return stay set.
            XmlSettings ret = new XmlSettings();
            XmlDocument xmlDoc = new XmlDocument();

            // A missing or malformed file is caught here, logged, and returned without IsValid
            // being set by this method.
            try
            {
                // 外部エンティティを解決しないようにする。
                xmlDoc.XmlResolver = null;

                // assemblyを基準にしないよう、明確にxmlパスを指定してxmlファイルをロードする。
                xmlDoc.Load( Environment.ExpandEnvironmentVariables( pathForXml ) );
            }
            catch ( System.Exception e )
            {
                LogUtil.Logger.OutputLog( TraceLog.Error, "exception!\n{0}\n{1}", new string[] { e.Message, e.StackTrace } );
                return ret;
            }

            // A root element with no child nodes is treated as an abnormal file.
            if ( xmlDoc.DocumentElement.ChildNodes.Count == 0 )
            {
                // Xmlファイルを構成する子要素が存在しない場合
                LogUtil.Logger.OutputLog( TraceLog.Error, "Xml is abnormal." );
                return ret;
            }

            // GetElementsByTagName searches the whole document, so a StartFallback element at any
            // depth counts, and only the first one is read.
            XmlNodeList fallbackNodeList = xmlDoc.GetElementsByTagName( fallBackTagName );
            // Any content other than exactly "0" turns fallback on. For example, "1", "false" and
            // " 0" all give true, because the text is not trimmed.
            if ( fallbackNodeList.Count != 0 )
            {
                // "0"ならフォールバック起動を行わない
                ret.IsCallFallback = !fallbackNodeList[0].InnerXml.Equals( "0" );
            }

            LogUtil.Logger.OutputLog( TraceLog.Information, "IsCallFallback = {0}", ret.IsCallFallback );

            XmlNodeList providerNodeList = xmlDoc.GetElementsByTagName( providerTagName );
            // Both zero and two or more Provider elements stop parsing before any class is read.
            if ( providerNodeList.Count != 1 )
            {
                LogUtil.Logger.OutputLog( TraceLog.Error, "ProviderNode is not 1." );
                return ret;
            }

            // Only direct children of the Provider are examined. Children with any other name are
            // logged and skipped.
            foreach ( XmlNode eachClassNode in providerNodeList[0].ChildNodes )
            {
                if ( !eachClassNode.Name.Equals( classTagName ) )
                {
                    LogUtil.Logger.OutputLog( TraceLog.Warning, "unknown node name exists. {0}", eachClassNode.Name );
                    continue;
                }

                // 子要素を解析し、クラスクラスに記録
                string className = string.Empty;
                string startMethodName = string.Empty;
                string stopMethodName = string.Empty;
                string maxErrorString = string.Empty;

                // Each field is trimmed. A repeated child name overwrites the earlier value, so
                // the last one wins.
                foreach ( XmlNode eachElement in eachClassNode.ChildNodes )
                {
                    if ( eachElement.Name.Equals( "ClassName" ) )
                    {
                        className = eachElement.InnerXml.Trim();
                    }

                    if ( eachElement.Name.Equals( "StartMethodName" ) )
                    {
                        startMethodName = eachElement.InnerXml.Trim();
                    }

                    if ( eachElement.Name.Equals( "StopMethodName" ) )
                    {
                        stopMethodName = eachElement.InnerXml.Trim();
                    }

                    if ( eachElement.Name.Equals( "MaxErrorCount" ) )
                    {
                        maxErrorString = eachElement.InnerXml.Trim();
                    }
                }

                // A Class with any field missing or empty is skipped, and parsing continues with
                // the next Class.
                if ( string.IsNullOrEmpty( className ) || string.IsNullOrEmpty( startMethodName ) || string.IsNullOrEmpty( stopMethodName ) || string.IsNullOrEmpty( maxErrorString ) )
                {
                    LogUtil.Logger.OutputLog( TraceLog.Warning, "A necessary node doesn't exist." );
                    continue;
                }

                try
                {
                    // int.Parse throws on text such as "abc" or on a value beyond the int range.
                    // The catch then returns at once, so classes already added stay in the list,
                    // later ones are dropped, and IsValid is not set.
                    EsmProviderClassInfo classElement = new EsmProviderClassInfo( className, startMethodName, stopMethodName, int.Parse( maxErrorString, CultureInfo.InvariantCulture ) );
                    LogUtil.Logger.OutputLog( TraceLog.Debug, "add instance {0}.", classElement.ClassName );
                    ret.ClassList.Add( classElement );
                }
                catch ( System.Exception e )
                {
                    LogUtil.Logger.OutputLog( TraceLog.Error, "exception!\n{0}\n{1}", new string[] { e.Message, e.StackTrace } );
                    return ret;
                }
            }

            // This line is reached even if every Class was skipped, so a valid result can have an
            // empty ClassList.
            ret.IsValid = true;
            LogUtil.Logger.OutputLog( TraceLog.Trace, "end AnalyzeEsmcommonXml." );
            return ret;
        }
    }
}
