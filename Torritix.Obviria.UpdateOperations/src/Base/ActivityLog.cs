using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.ServiceShell.Logger
{
    /// <summary>
    /// Named values recorded with an activity log entry.
    /// </summary>
    public class LogPropertyDictionary : Dictionary<string, object>
    {
    }

    /// <summary>
    /// The activity log, which is the update history: ActivityLog.xml in the data folder, oldest
    /// entry first, in the LogEntries shape the desktop app reads.
    /// </summary>
    public static class ActivityLog
    {
        internal const string FileName = "ActivityLog.xml";
        private static readonly object _Lock = new object();

        public static void ActivityNormal(this ILog log, string appName, string message, LogPropertyDictionary properties = null, [CallerMemberName] string caller = null)
        {
            Write(log, "INFO", appName, message, properties, caller);
        }

        public static void ActivityDiagnostic(this ILog log, string appName, string message, LogPropertyDictionary properties, [CallerMemberName] string caller = null)
        {
            Write(log, "DEBUG", appName, message, properties, caller);
        }

        /// <summary>
        /// Reads the whole log; a missing file gives an empty one.
        /// </summary>
        internal static XDocument Load()
        {
            lock (_Lock)
            {
                var path = XmlStore.DataPath(FileName);
                return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("LogEntries"));
            }
        }

        /// <summary>
        /// Like any logging, never throws: an entry that cannot be written is reported to the log.
        /// </summary>
        private static void Write(ILog log, string level, string appName, string message, LogPropertyDictionary properties, string caller)
        {
            log.Debug($"Activity [{appName}] {caller}: {message}");
            try
            {
                var data = new XElement("data");
                if (properties != null)
                {
                    foreach (var property in properties)
                    {
                        data.Add(new XElement(property.Key, Convert.ToString(property.Value, CultureInfo.InvariantCulture)));
                    }
                }

                lock (_Lock)
                {
                    var document = Load();
                    document.Root.Add(new XElement("LogEntry",
                        new XElement("level", level),
                        new XElement("timestamp", DateTime.Now.ToString("s")),
                        new XElement("source", appName),
                        new XElement("message", message),
                        data));
                    document.Save(XmlStore.DataPath(FileName));
                }
            }
            catch (Exception ex)
            {
                log.Error("Cannot write the activity log", ex);
            }
        }
    }
}
