namespace ESM_StorageProvider.Properties {
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ESM_StorageProvider.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   HDIADDR に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string IDS_HDIADDR {
            get {
                return ResourceManager.GetString("IDS_HDIADDR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   HDIID に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string IDS_HDIID {
            get {
                return ResourceManager.GetString("IDS_HDIID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   HDSADDR に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string IDS_HDSADDR {
            get {
                return ResourceManager.GetString("IDS_HDSADDR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   HDSID に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string IDS_HDSID {
            get {
                return ResourceManager.GetString("IDS_HDSID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Configuration Change に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Check Error に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_ENDURANCE_END {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_ENDURANCE_END", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Less に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_ENDURANCE_LESS {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_ENDURANCE_LESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Reducing に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_ENDURANCE_REDUCING {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_ENDURANCE_REDUCING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Runout に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_ENDURANCE_RUNOUT {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_ENDURANCE_RUNOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Safe Notice に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_ENDURANCE_SAFE {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_ENDURANCE_SAFE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage S.M.A.R.T. Check Error に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_DEALMETHOD_SMART_ERR {
            get {
                return ResourceManager.GetString("STRG_DEALMETHOD_SMART_ERR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Configuration Change に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage endurance check.Serious error has been detected.
        ///&lt;BR&gt;Disk information[{0}]
        ///&lt;BR&gt;Command name[{1}]
        ///&lt;BR&gt;ReturnValue[{2}]
        ///&lt;BR&gt;ReturnStat[{3}]
        ///&lt;BR&gt;ExecCmd[{4}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_ENDURANCE_END {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_ENDURANCE_END", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Remaining lifetime is less than {0}[%]. The storage(HDD or SSD) device must be changed.Configure that HDD or SSD can become usable device.
        ///&lt;BR&gt;[Status event type]:　STATUS_ERROR
        ///&lt;BR&gt; Disk information[{1}]
        ///&lt;BR&gt;OID[{2}]
        ///&lt;BR&gt;Monitor value[{3}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_ENDURANCE_LESS {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_ENDURANCE_LESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Start endurance check.
        ///&lt;BR&gt;Disk information[{0}]
        ///&lt;BR&gt;Command name[{1}]
        ///&lt;BR&gt;ReturnValue[{2}]
        ///&lt;BR&gt;ReturnStat[{3}]
        ///&lt;BR&gt;ExecCmd[{4}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_ENDURANCE_REDUCING {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_ENDURANCE_REDUCING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Remaining lifetime is 0%. The storage(HDD or SSD) device is in unusable state, and must be changed.
        ///&lt;BR&gt;Disk information[{1}]
        ///&lt;BR&gt;OID[{2}]
        ///&lt;BR&gt;Monitor value[{3}]
        ///&lt;BR&gt;[Status event type]:　STATUS_CRITICAL に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_ENDURANCE_RUNOUT {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_ENDURANCE_RUNOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Remaining lifetime is {0}[%]. Please change a storage on a scheduled basis.
        ///&lt;BR&gt;[Status event type]:　STATUS_NORMAL
        ///&lt;BR&gt;Disk information[{1}]
        ///&lt;BR&gt;OID[{2}]
        ///&lt;BR&gt;Monitor value[{3}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_ENDURANCE_SAFE {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_ENDURANCE_SAFE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage S.M.A.R.T check. Serious error has been detected.
        ///&lt;BR&gt;Disk information[{0}]
        ///&lt;BR&gt;Command name[{1}]
        ///&lt;BR&gt;ReturnValue[{2}]
        ///&lt;BR&gt;ReturnStat[{3}]
        ///&lt;BR&gt;ExecCmd[{4}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_EVENTMESS_SMART_ERR {
            get {
                return ResourceManager.GetString("STRG_EVENTMESS_SMART_ERR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Configuration Change に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Check Error に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_ENDURANCE_END {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_ENDURANCE_END", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Less に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_ENDURANCE_LESS {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_ENDURANCE_LESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Reducing に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_ENDURANCE_REDUCING {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_ENDURANCE_REDUCING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Runout に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_ENDURANCE_RUNOUT {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_ENDURANCE_RUNOUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage Endurance Remaining Safe Notice に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_ENDURANCE_SAFE {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_ENDURANCE_SAFE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Storage S.M.A.R.T. Check Error に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string STRG_TRAPNAME_SMART_ERR {
            get {
                return ResourceManager.GetString("STRG_TRAPNAME_SMART_ERR", resourceCulture);
            }
        }
    }
}
