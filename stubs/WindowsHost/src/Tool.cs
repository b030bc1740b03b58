// Runs the Linux tools that stand in for Windows facilities (osslsigncode, cabextract, who).
using System;
using System.Diagnostics;
using System.Linq;

namespace Torritix.Obviria.Interop
{
    internal static class Tool
    {
        /// <summary>
        /// Runs a tool, handing each line of its output to onLine, and returns its exit code. A
        /// throwing onLine stops the tool and passes the exception on.
        /// </summary>
        public static int Run(string file, Action<string> onLine, params string[] args)
        {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                var errors = process.StandardError.ReadToEndAsync();
                try
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        onLine(line);
                    }
                }
                catch
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }

                    throw;
                }

                process.WaitForExit();
                errors.Wait();
                return process.ExitCode;
            }
        }
    }
}
