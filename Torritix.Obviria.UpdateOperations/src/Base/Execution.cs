using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Execution
{
    public enum ExecutionStatus
    {
        Completed,
        Failed
    }

    public static class ExecutionFactory
    {
        /// <summary>
        /// Prepares a run of the program; it starts with Start or StartAsync. A null working
        /// directory keeps the current one.
        /// </summary>
        public static ProcessExecution CreateExecution(string file, string arguments, bool useShellExecute = false, bool createNoWindow = true, string workingDirectory = null)
        {
            return new ProcessExecution(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = useShellExecute,
                CreateNoWindow = createNoWindow,
                WorkingDirectory = workingDirectory
            });
        }
    }

    /// <summary>
    /// One run of an external program.
    /// </summary>
    public sealed class ProcessExecution
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ProcessExecution));
        private readonly ProcessStartInfo _StartInfo;

        internal ProcessExecution(ProcessStartInfo startInfo)
        {
            _StartInfo = startInfo;
        }

        /// <summary>
        /// The program's exit code; -1 when it could not start.
        /// </summary>
        public int ExitCode { get; private set; } = -1;

        /// <summary>
        /// Runs the program and waits for it to exit.
        /// </summary>
        public ExecutionStatus Start()
        {
            try
            {
                using (var process = Process.Start(_StartInfo))
                {
                    process.WaitForExit();
                    ExitCode = process.ExitCode;
                    return ExecutionStatus.Completed;
                }
            }
            catch (Win32Exception ex)
            {
                _Logger.Error($"Cannot run [{_StartInfo.FileName}]", ex);
                return ExecutionStatus.Failed;
            }
        }

        public Task<ExecutionStatus> StartAsync()
        {
            return Task.Run(() => Start());
        }
    }
}
