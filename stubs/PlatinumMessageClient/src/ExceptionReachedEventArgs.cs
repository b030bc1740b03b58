// Stands in for the vendor's telemetry SDK: what its ExceptionEvent carries.
using System;

namespace Torritix.Pla.P1.MessageClient
{
    public class ExceptionReachedEventArgs : EventArgs
    {
        public ExceptionReachedEventArgs(Exception exceptionDetails)
        {
            ExceptionDetails = exceptionDetails;
        }

        public Exception ExceptionDetails { get; }
    }
}
