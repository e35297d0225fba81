/*
 * Holds the user-scoped settings, which ApplicationSettingsBase persists per user. Each property
 * reads and writes the base indexer under a key equal to its own name. Its attribute gives the
 * default as a string, which is converted to the property's type when no stored value exists. All
 * code shares the single Default instance, and values set on it stay in memory until Save is
 * called.
 */
namespace Beet.Properties {

    /// <summary>
    /// The application's user settings, written as the settings designer writes them.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        /// <summary>
        /// Synchronized wraps the instance so that indexer access from several threads is locked;
        /// the static initializer creates it once, when the class is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                // Every caller gets this same instance, so a change made through one part of the
                // program is seen by all others at once.
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired {
            // The key must match a declared setting exactly, or the indexer throws
            // SettingsPropertyNotFoundException; the cast unboxes the stored value.
            get { return ((bool)(this["UpgradeRequired"])); }
            // Only the in-memory value changes here; SettingsDialog's OK button calls Save to
            // write the settings.
            set { this["UpgradeRequired"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoUpdateRestart {
            get { return ((bool)(this["AutoUpdateRestart"])); }
            set { this["AutoUpdateRestart"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoUpdateWindowVisible {
            get { return ((bool)(this["AutoUpdateWindowVisible"])); }
            set { this["AutoUpdateWindowVisible"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutomaticUpdates {
            get { return ((bool)(this["AutomaticUpdates"])); }
            set { this["AutomaticUpdates"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double MainWindowLeft {
            // On first read, the default string "100" becomes the double 100.0.
            get { return ((double)(this["MainWindowLeft"])); }
            set { this["MainWindowLeft"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double MainWindowTop {
            get { return ((double)(this["MainWindowTop"])); }
            set { this["MainWindowTop"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HotspotAppStartedMessageShown {
            get { return ((bool)(this["HotspotAppStartedMessageShown"])); }
            set { this["HotspotAppStartedMessageShown"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool MayShareNotificationEnabled {
            get { return ((bool)(this["MayShareNotificationEnabled"])); }
            set { this["MayShareNotificationEnabled"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DeviceToken {
            get { return ((string)(this["DeviceToken"])); }
            set { this["DeviceToken"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomSsid {
            get { return ((string)(this["CustomSsid"])); }
            set { this["CustomSsid"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CustomPassword {
            get { return ((string)(this["CustomPassword"])); }
            set { this["CustomPassword"] = value; }
        }

        /// <summary>
        /// The default 0 leaves AutoDeactivation disarmed, since Arm schedules only for values
        /// above 0; SettingsDialog also stores 0 for text it cannot parse.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AutoDeactivateMinutes {
            get { return ((int)(this["AutoDeactivateMinutes"])); }
            set { this["AutoDeactivateMinutes"] = value; }
        }
    }
}
