using System.Collections.Generic;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.Update.Operations.Domain
{
    /// <summary>
    /// Updates left to install after a reboot or on a later run, kept in PendingInstallUpdates.xml
    /// in the data folder.
    /// </summary>
    public static class PersistentPendingInstallUpdate
    {
        private const string FileName = "PendingInstallUpdates.xml";
        private static readonly object _Lock = new object();

        public static PendingInstallUpdateList Get()
        {
            lock (_Lock)
            {
                return XmlStore.Load<PendingInstallUpdateList>(FileName);
            }
        }

        public static bool IsEmpty => Get().PendingInstallUpdates.Count == 0;

        /// <summary>
        /// Replaces the stored updates and the application they are for.
        /// </summary>
        public static void Reset(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> packages)
        {
            lock (_Lock)
            {
                XmlStore.Save(FileName, new PendingInstallUpdateList { ApplicationInfo = applicationInfo, PendingInstallUpdates = packages });
            }
        }

        /// <summary>
        /// Adds the packages, replacing stored ones equal to them.
        /// </summary>
        public static void Update(List<TorritixUpdatePackageInfo> packages)
        {
            Change(packages, packages);
        }

        public static void Remove(List<TorritixUpdatePackageInfo> packages)
        {
            Change(packages, null);
        }

        private static void Change(List<TorritixUpdatePackageInfo> remove, List<TorritixUpdatePackageInfo> add)
        {
            lock (_Lock)
            {
                var stored = XmlStore.Load<PendingInstallUpdateList>(FileName);
                stored.PendingInstallUpdates.RemoveAll(remove.Contains);
                if (add != null)
                {
                    stored.PendingInstallUpdates.AddRange(add);
                }

                XmlStore.Save(FileName, stored);
            }
        }
    }

    public class PendingInstallUpdateList
    {
        public ApplicationInfo ApplicationInfo { get; set; }

        public List<TorritixUpdatePackageInfo> PendingInstallUpdates { get; set; } = new List<TorritixUpdatePackageInfo>();
    }
}
