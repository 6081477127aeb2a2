/*
 * Keeps six user-scoped strings, AT1 to AT6, each stored under a key of its own name and reached
 * through the shared Default instance.
 */
using System.Configuration;

namespace AT_Command.Properties
{
    /// <summary>
    /// The six quick AT commands, kept between runs.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes this single instance usable from several threads;
        /// ApplicationSettingsBase persists changes when Save is called.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each slot defaults to the empty string, so an unset quick command reads as "" rather
        /// than null.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT1
        {
            get { return (string)this["AT1"]; }
            set { this["AT1"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT2
        {
            get { return (string)this["AT2"]; }
            set { this["AT2"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT3
        {
            get { return (string)this["AT3"]; }
            set { this["AT3"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT4
        {
            get { return (string)this["AT4"]; }
            set { this["AT4"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT5
        {
            get { return (string)this["AT5"]; }
            set { this["AT5"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AT6
        {
            // The indexer key must match the property name for ApplicationSettingsBase to find it,
            // as it does for each of the six.
            get { return (string)this["AT6"]; }
            set { this["AT6"] = value; }
        }
    }
}
