// Stand-in for the Windows Terminal Services session calls (WTSEnumerateSessions, WTSSendMessage):
// here the logged-on users are those `who` lists, and a message is written to their terminals.
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
            using (var who = Process.Start(new ProcessStartInfo("who") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = who.StandardOutput.ReadToEnd();
                who.WaitForExit();
                return output.Split('\n')
                    .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(fields => fields.Length > 1)
                    .Select(fields => fields[1])
                    .ToList();
            }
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
