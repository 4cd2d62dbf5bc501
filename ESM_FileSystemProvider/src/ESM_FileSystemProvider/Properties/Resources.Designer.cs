namespace ESM_FileSystemProvider.Properties {
    /// <summary>
    ///   厳密に型指定されたリソース クラスなどを検索するため
    ///   のキー指定されたローカライズ済み文字列などを検索します。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、
    // /str オプションと共に ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されるキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ESM_FileSystemProvider.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての resource lookup を
        ///   現在のスレッドのカレント UI カルチャに対してオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string FS_DEALMETHOD_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("FS_DEALMETHOD_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        public static string FS_DEALMETHOD_FREEBLK_FATAL {
            get {
                return ResourceManager.GetString("FS_DEALMETHOD_FREEBLK_FATAL", resourceCulture);
            }
        }
        
        public static string FS_DEALMETHOD_FREEBLK_NORMAL {
            get {
                return ResourceManager.GetString("FS_DEALMETHOD_FREEBLK_NORMAL", resourceCulture);
            }
        }
        
        public static string FS_DEALMETHOD_FREEBLK_WARNING {
            get {
                return ResourceManager.GetString("FS_DEALMETHOD_FREEBLK_WARNING", resourceCulture);
            }
        }
        
        public static string FS_EVENTMESS_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("FS_EVENTMESS_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        public static string FS_EVENTMESS_FREEBLK_FATAL {
            get {
                return ResourceManager.GetString("FS_EVENTMESS_FREEBLK_FATAL", resourceCulture);
            }
        }
        
        public static string FS_EVENTMESS_FREEBLK_NORMAL {
            get {
                return ResourceManager.GetString("FS_EVENTMESS_FREEBLK_NORMAL", resourceCulture);
            }
        }
        
        public static string FS_EVENTMESS_FREEBLK_WARNING {
            get {
                return ResourceManager.GetString("FS_EVENTMESS_FREEBLK_WARNING", resourceCulture);
            }
        }
        
        public static string FS_TRAPNAME_CONFIGURATION_CHANGE {
            get {
                return ResourceManager.GetString("FS_TRAPNAME_CONFIGURATION_CHANGE", resourceCulture);
            }
        }
        
        public static string FS_TRAPNAME_FREEBLK_FATAL {
            get {
                return ResourceManager.GetString("FS_TRAPNAME_FREEBLK_FATAL", resourceCulture);
            }
        }
        
        public static string FS_TRAPNAME_FREEBLK_NORMAL {
            get {
                return ResourceManager.GetString("FS_TRAPNAME_FREEBLK_NORMAL", resourceCulture);
            }
        }
        
        public static string FS_TRAPNAME_FREEBLK_WARNING {
            get {
                return ResourceManager.GetString("FS_TRAPNAME_FREEBLK_WARNING", resourceCulture);
            }
        }
    }
}
