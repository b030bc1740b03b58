using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.FrameworkCore.ApplicationModel;
using Torritix.Obviria.ServiceShell.Notifications;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// The service's configuration, kept in ServiceCfg.xml in the data folder.
    /// </summary>
    public static class ServiceCfg
    {
        private static readonly StoredConfig<ServiceCfgData> _Store = new StoredConfig<ServiceCfgData>("ServiceCfg.xml");

        public static UpdateSchedulerCfg UpdateScheduler => _Store.Value.UpdateScheduler;

        public static DemoModeCfg DemoMode => _Store.Value.DemoMode;

        public static EventingCfg Eventing => _Store.Value.Eventing;

        public static ApplicationDataCfg ApplicationData => _Store.Value.ApplicationData;

        internal static void Save()
        {
            _Store.Save();
        }
    }

    public class ServiceCfgData
    {
        public UpdateSchedulerCfg UpdateScheduler { get; set; } = new UpdateSchedulerCfg();

        public DemoModeCfg DemoMode { get; set; } = new DemoModeCfg();

        public EventingCfg Eventing { get; set; } = new EventingCfg();

        public ApplicationDataCfg ApplicationData { get; set; } = new ApplicationDataCfg();
    }

    public class UpdateSchedulerCfg
    {
        private string[] _SelfUpdateInstalledReleaseIdArray;
        private NotificationType _PendingNotification;

        /// <summary>
        /// Self-updates already launched while their pending entries wait; saved on set.
        /// </summary>
        public string[] SelfUpdateInstalledReleaseIdArray
        {
            get => _SelfUpdateInstalledReleaseIdArray;
            set
            {
                _SelfUpdateInstalledReleaseIdArray = value;
                ServiceCfg.Save();
            }
        }

        public string SchedulerStorageFullPath { get; set; } = XmlStore.DataPath("Scheduler.xml");

        /// <summary>
        /// The service itself, in whose name it schedules its events.
        /// </summary>
        public ApplicationInfo AppInfo { get; set; } = new ApplicationInfo { Name = "Torritix Client Management Service" };

        /// <summary>
        /// A notification to show at the next logon; saved on set.
        /// </summary>
        public NotificationType PendingNotification
        {
            get => _PendingNotification;
            set
            {
                _PendingNotification = value;
                ServiceCfg.Save();
            }
        }
    }

    public class DemoModeCfg
    {
        public bool IsEnabled { get; set; }
    }

    public class EventingCfg
    {
        private string _BiosUpdatedInfo;

        /// <summary>
        /// JSON of the last BIOS update, for the next BiosUpdated telemetry; saved on set.
        /// </summary>
        public string BiosUpdatedInfo
        {
            get => _BiosUpdatedInfo;
            set
            {
                _BiosUpdatedInfo = value;
                ServiceCfg.Save();
            }
        }
    }

    public class ApplicationDataCfg
    {
        public string TempPath { get; set; } = XmlStore.DataPath("Temp");

        public BrandType Brand { get; set; }
    }
}
