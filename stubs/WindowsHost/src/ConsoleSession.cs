// Stand-in for the Windows Terminal Services session calls (WTSEnumerateSessions, WTSSendMessage):
// here the logged-on users are those `who` lists, and a message is written to their terminals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Torritix.Obviria.Interop
{
    public static class ConsoleSession
    {
        public static bool AnyActive => Terminals().Any();

        /// <summary>
        /// Writes the text to every logged-on user's terminal; false when it reached none.
        /// </summary>
        public static bool Notify(string text)
        {
            return Terminals().Count(terminal => TryWrite(Path.Combine("/dev", terminal), text)) > 0;
        }

        /// <summary>
        /// The terminal lines of the logged-on users.
        /// </summary>
        private static List<string> Terminals()
        {
            var terminals = new List<string>();
            Tool.Run("who", line =>
            {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 1)
                {
                    terminals.Add(fields[1]);
                }
            });
            return terminals;
        }

        private static bool TryWrite(string terminal, string text)
        {
            try
            {
                File.AppendAllText(terminal, Environment.NewLine + text + Environment.NewLine);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
