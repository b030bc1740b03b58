using System;
using System.IO;
using System.ServiceModel;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// The update service as the desktop app sees it.
    /// </summary>
    [ServiceContract(Namespace = "Torritix.UpdateService")]
    public interface IUpdateSvc
    {
        /// <summary>
        /// The update history as UTF-16 XML: LogEntries/LogEntry (level, timestamp, source, message,
        /// data), oldest first.
        /// </summary>
        [OperationContract]
        Stream GetUpdateHistory();

        /// <summary>
        /// When updates were last checked for.
        /// </summary>
        [OperationContract]
        DateTime GetLastCheck();
    }
}
