using System;
using System.IO;
using System.Text;
using Torritix.Obviria.ServiceShell.Logger;
using Torritix.Obviria.Update.Operations.Domain;
using Torritix.Obviria.UpdateClient;

namespace Torritix.Obviria.Update.Operations
{
    /// <summary>
    /// The update service the desktop app calls: the history is the activity log.
    /// </summary>
    public class UpdateService : IUpdateSvc
    {
        public Stream GetUpdateHistory()
        {
            return new MemoryStream(Encoding.Unicode.GetBytes(ActivityLog.Load().ToString()));
        }

        /// <summary>
        /// The time of the last applicability check; MinValue when never.
        /// </summary>
        public DateTime GetLastCheck()
        {
            return ApplicabilityCachesManager.GetCacheInstance(CacheCatalogType.Pdk).Timestamp;
        }
    }
}
