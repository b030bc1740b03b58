using System;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Operations;
using Torritix.Obviria.ServiceShell.Configuration;
using Torritix.Obviria.Update;
using Torritix.Obviria.Update.Operations;

namespace Torritix.Obviria.ServiceShell
{
    /// <summary>
    /// The service's start: with no argument it hosts the service's endpoints until Enter;
    /// "adr [cab path or URI]" runs the advanced driver restore and "update" finds, downloads and
    /// installs the applicable updates, each printing its progress and result.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The verbs end through Environment.Exit: after their Task.Run, Mono's shutdown wait
            // sometimes never returns.
            if (args.Length > 0 && args[0] == "adr")
            {
                Environment.Exit(RunAdr(args.Length > 1 ? new Uri(args[1], UriKind.RelativeOrAbsolute) : null));
            }

            if (args.Length > 0 && args[0] == "update")
            {
                Environment.Exit(Run<UpdatesApplyResult>(new ApplyUpdatesOperation(ServiceCfg.UpdateScheduler.AppInfo, false, null), "Update failed: ", result =>
                {
                    foreach (var item in result.Results)
                    {
                        Console.WriteLine($"  {item.UpdateComponent.Name} [{item.UpdateComponent.ReleaseId}]: {item.Code}");
                    }

                    Console.WriteLine($"Reboot required: {result.IsRebootRequired}");
                }));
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

            return Run<DriverRestoreApplyResult>(new AdrOperation(ServiceCfg.UpdateScheduler.AppInfo, false, null, cab), "Advanced driver restore failed: ", result =>
            {
                Console.WriteLine($"Driver library of {result.TimeStamp:s}, reboot required: {result.IsRebootRequired}");
                foreach (var driver in result.Results)
                {
                    Console.WriteLine($"  {driver.DeviceName}: completed {driver.IsCompleted}, installed {driver.IsInstalled}, reboot {driver.IsRebootRequired}");
                }
            });
        }

        /// <summary>
        /// Runs the operation, printing each new progress line, then its result; 1 with the message when it throws.
        /// </summary>
        private static int Run<TResult>(Operation operation, string failure, Action<TResult> print) where TResult : OperationResult
        {
            var run = Task.Run(() => (TResult)operation.Run(CancellationToken.None));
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

                print(run.Result);
                return 0;
            }
            catch (AggregateException ex)
            {
                Console.WriteLine(failure + ex.InnerException.Message);
                return 1;
            }
        }
    }
}
