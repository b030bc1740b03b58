using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.UserSettings.Configuration
{
    /// <summary>
    /// The user's settings, kept in Settings.xml in the data folder.
    /// </summary>
    public static class Settings
    {
        private static readonly StoredConfig<SettingsData> _Store = new StoredConfig<SettingsData>("Settings.xml");

        public static GeneralSettings General => _Store.Value.General;

        public static ScheduleSettings Schedule => _Store.Value.Schedule;

        public static AdvancedDriverRestoreSettings AdvancedDriverRestore => _Store.Value.AdvancedDriverRestore;

        public static void Save()
        {
            _Store.Save();
        }
    }

    public class SettingsData
    {
        public GeneralSettings General { get; set; } = new GeneralSettings();

        public ScheduleSettings Schedule { get; set; } = new ScheduleSettings();

        public AdvancedDriverRestoreSettings AdvancedDriverRestore { get; set; } = new AdvancedDriverRestoreSettings();
    }

    public class GeneralSettings
    {
        public CustomProxySettings CustomProxySettings { get; set; } = new CustomProxySettings();

        public bool TestMode { get; set; }

        /// <summary>
        /// The user's consent to telemetry, used when the application gives none.
        /// </summary>
        public bool UserConsent { get; set; }

        public string TelemetryHoldingDirectory { get; set; } = XmlStore.DataPath("Telemetry");

        /// <summary>
        /// Where telemetry events are posted, with the key pair the telemetry service gives.
        /// </summary>
        public string TelemetryEndPoint { get; set; } = "https://tm-sdk.platinumai.net";

        public string TelemetryApiKey { get; set; }

        public string TelemetrySecretKey { get; set; }

        public string BIOSPassword { get; set; }

        public string DownloadPath { get; set; } = XmlStore.DataPath("Downloads");

        public string PluginDownloadPath { get; set; } = XmlStore.DataPath("Plugins");

        public string CatalogsPath { get; set; } = XmlStore.DataPath("Catalogs");

        /// <summary>
        /// Where the index catalog is downloaded from; the system catalogs it names are relative to it.
        /// </summary>
        public string IndexCatalogUri { get; set; } = "https://downloads.vendor.example/catalog/CatalogIndex.xml";
    }

    public class CustomProxySettings
    {
        /// <summary>
        /// Use the logged-on user's system proxy instead of the custom server.
        /// </summary>
        public bool UseDefaultProxy { get; set; }

        public string Server { get; set; }

        public int? Port { get; set; }

        public bool UseAuthentication { get; set; }

        public ProxyAuthentication ProxyAuthentication { get; set; } = new ProxyAuthentication();
    }

    public class ProxyAuthentication
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }
    }

    public class ScheduleSettings
    {
        /// <summary>
        /// Minutes to wait before a scheduled reboot; 0 for none.
        /// </summary>
        public int RebootWait { get; set; }
    }

    public class AdvancedDriverRestoreSettings
    {
        private bool _isAdvancedDriverRestoreEnabled = true;

        /// <summary>
        /// Turned off, and saved, once a full advanced driver restore has run.
        /// </summary>
        public bool IsAdvancedDriverRestoreEnabled
        {
            get => _isAdvancedDriverRestoreEnabled;
            set
            {
                _isAdvancedDriverRestoreEnabled = value;
                Settings.Save();
            }
        }
    }
}
