// Stands in for the update-history types of the vendor's shared GUI library.
using System;
using System.Collections.Generic;

namespace Torritix.GUI.Core.Service
{
    public enum LogLevel
    {
        INFO,
        WARN
    }

    /// <summary>
    /// One entry of the update history.
    /// </summary>
    public class LogEntry
    {
        public LogLevel Level { get; set; }

        public DateTime Timestamp { get; set; }

        public string Source { get; set; }

        public string Message { get; set; }

        public Dictionary<string, string> Data { get; set; }
    }
}
