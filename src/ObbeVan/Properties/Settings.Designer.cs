namespace ObbeVan.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockShortFeed {
            get {
                return ((bool)(this["BlockShortFeed"]));
            }
            set {
                this["BlockShortFeed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockInstagramReels {
            get {
                return ((bool)(this["BlockInstagramReels"]));
            }
            set {
                this["BlockInstagramReels"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockFacebookReels {
            get {
                return ((bool)(this["BlockFacebookReels"]));
            }
            set {
                this["BlockFacebookReels"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockSnapchatSpotlight {
            get {
                return ((bool)(this["BlockSnapchatSpotlight"]));
            }
            set {
                this["BlockSnapchatSpotlight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockSnapchatStories {
            get {
                return ((bool)(this["BlockSnapchatStories"]));
            }
            set {
                this["BlockSnapchatStories"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockYoutubeFeed {
            get {
                return ((bool)(this["BlockYoutubeFeed"]));
            }
            set {
                this["BlockYoutubeFeed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockInstagramFeed {
            get {
                return ((bool)(this["BlockInstagramFeed"]));
            }
            set {
                this["BlockInstagramFeed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockFacebookFeed {
            get {
                return ((bool)(this["BlockFacebookFeed"]));
            }
            set {
                this["BlockFacebookFeed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool BlockLinkedInFeed {
            get {
                return ((bool)(this["BlockLinkedInFeed"]));
            }
            set {
                this["BlockLinkedInFeed"] = value;
            }
        }
    }
}
