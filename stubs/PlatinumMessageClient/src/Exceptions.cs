// Stands in for the vendor's telemetry SDK: the failures its ExceptionEvent reports.
using System;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    /// <summary>
    /// The folder holding queued events cannot be created or read.
    /// </summary>
    public class FolderPathException : Exception
    {
        public FolderPathException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Events cannot be sent through the configured proxy.
    /// </summary>
    public class ProxySettingException : Exception
    {
        public ProxySettingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
