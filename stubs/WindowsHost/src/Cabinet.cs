// Stand-in for CAB extraction (cabinet.dll FDI): runs `cabextract`, reporting progress per extracted file.
using System;

namespace Torritix.Obviria.Interop
{
    public static class Cabinet
    {
        /// <summary>
        /// Extracts every file of the cabinet into the folder; progress (may be null) gets the
        /// fraction of files done. False when cabextract fails.
        /// </summary>
        public static bool ExtractAll(string cabFile, string destinationDir, Action<float> progress)
        {
            // The listing shows one "size | date | name" line per file after its header line.
            var lines = 0;
            if (Tool.Run("cabextract", line => lines += line.Contains(" | ") ? 1 : 0, "-l", cabFile) != 0)
            {
                return false;
            }

            var total = lines - 1;
            var done = 0;
            return Tool.Run("cabextract", line =>
            {
                if (line.StartsWith("  extracting ") && progress != null)
                {
                    progress((float)++done / total);
                }
            }, "-d", destinationDir, cabFile) == 0;
        }
    }
}
