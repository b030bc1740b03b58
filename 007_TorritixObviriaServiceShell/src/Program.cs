using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;

namespace Torritix.Obviria.ServiceShell
{
    /// <summary>
    /// The service's start: with no argument it hosts the service's endpoints until Enter;
    /// "adr [cab path or URI]" runs the advanced driver restore and prints its progress and result.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "adr")
            {
                return RunAdr(args.Length > 1 ? new Uri(args[1], UriKind.RelativeOrAbsolute) : null);
            }

            ServiceHosting.Run();
            return 0;
        }

        private static int RunAdr(Uri cab)
        {
            if (cab != null && !cab.IsAbsoluteUri)
            {
                cab = new Uri(System.IO.Path.GetFullPath(cab.OriginalString));
            }

            var operation = new AdrOperation(ServiceCfg.UpdateScheduler.AppInfo, false, null, cab);
            var run = Task.Run(() => (DriverRestoreApplyResult)operation.Run(CancellationToken.None));
            string last = null;
            try
            {
                while (!run.Wait(50))
                {
                    var progress = operation.GetProgress();
                    var line = $"{progress.Stage} {progress.ItemName} {progress.Completion:P0}";
                    if (line != last)
                    {
                        Console.WriteLine(line);
                        last = line;
                    }
                }

                var result = run.Result;
                Console.WriteLine($"Driver library of {result.TimeStamp:s}, reboot required: {result.IsRebootRequired}");
                foreach (var driver in result.Results)
                {
                    Console.WriteLine($"  {driver.DeviceName}: completed {driver.IsCompleted}, installed {driver.IsInstalled}, reboot {driver.IsRebootRequired}");
                }

                return 0;
            }
            catch (AggregateException ex)
            {
                Console.WriteLine("Advanced driver restore failed: " + ex.InnerException.Message);
                return 1;
            }
        }
    }
}
