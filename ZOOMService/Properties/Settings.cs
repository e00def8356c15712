using System.Configuration;

namespace ZOOMService.Properties
{
    /// <summary>
    /// The service's application settings, from the applicationSettings section of App.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The settings file, relative to the roaming ZOOMPPT folder.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@"\Data\ZConfig.xml")]
        public string ConfigLocation
        {
            get { return (string)this["ConfigLocation"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool Logging
        {
            get { return (bool)this["Logging"]; }
        }
    }
}
