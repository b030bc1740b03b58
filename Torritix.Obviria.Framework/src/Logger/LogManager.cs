/*
 * Gives each type its own file logger, named by the type's full name, and all loggers append
 * formatted lines to one log file in the data folder. Every level method funnels into Write. A
 * static lock shared by all loggers serializes the appends, so lines from different threads of
 * this process do not interleave.
 */
using System;
using System.IO;
using Torritix.Obviria.FrameworkCore;

namespace Torritix.Obviria.Logger
{
    /// <summary>
    /// Hands out loggers that append to Torritix.log in the data folder.
    /// </summary>
    public static class LogManager
    {
        private static readonly object _Lock = new object();

        public static ILog GetLogger(Type type)
        {
            // Returns a new logger on each call; it holds only the name, so separate instances for
            // one type behave alike.
            return new FileLog(type.FullName);
        }

        private sealed class FileLog : ILog
        {
            private readonly string _name;

            public FileLog(string name)
            {
                _name = name;
            }

            public void Debug(object message) => Write("DEBUG", message, null);

            public void Debug(object message, Exception exception) => Write("DEBUG", message, exception);

            public void Info(object message) => Write("INFO", message, null);

            public void Info(object message, Exception exception) => Write("INFO", message, exception);

            public void Warn(object message) => Write("WARN", message, null);

            public void Error(object message) => Write("ERROR", message, null);

            public void Error(object message, Exception exception) => Write("ERROR", message, exception);

            /// <summary>
            /// Logging never throws: a line that cannot be written is lost.
            /// </summary>
            private void Write(string level, object message, Exception exception)
            {
                // Builds the timestamp to milliseconds, the level, the logger name and the
                // message. The exception follows on its own line only when one is given, and a
                // null message becomes empty text.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {_name} - {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}";
                try
                {
                    lock (_Lock)
                    {
                        // DataPath goes through XmlStore.Folder, so each write re-resolves the
                        // data folder and creates it if needed.
                        File.AppendAllText(XmlStore.DataPath("Torritix.log"), line);
                    }
                }
                catch (Exception)
                {
                    // If the append throws, the formatted line goes to the trace listeners
                    // instead.
                    System.Diagnostics.Trace.Write(line);
                }
            }
        }
    }
}
