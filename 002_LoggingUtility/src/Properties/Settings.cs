/*
 * Stores four user-scoped values under keys named like their properties, read and written through
 * the shared Default instance.
 */
using System.Configuration;

namespace LoggingUtility.Properties
{
    /// <summary>
    /// The user's last zip path and choice of log groups, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so its values can be read and set from several
        /// threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Empty by default; Util.SplitFilePath turns empty text into an empty folder and an empty
        /// file name.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LOGPATH
        {
            get { return (string)this["LOGPATH"]; }
            set { this["LOGPATH"] = value; }
        }

        /// <summary>
        /// The three group choices all default to True, so every group is chosen on a first run.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CHKAPP
        {
            get { return (bool)this["CHKAPP"]; }
            set { this["CHKAPP"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CHKDRV
        {
            get { return (bool)this["CHKDRV"]; }
            set { this["CHKDRV"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CHKSYS
        {
            get { return (bool)this["CHKSYS"]; }
            set { this["CHKSYS"] = value; }
        }
    }
}
