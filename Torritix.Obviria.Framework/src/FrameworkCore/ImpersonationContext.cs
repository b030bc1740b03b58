using System;
using System.Diagnostics;
using Torritix.Obviria.Interop;

namespace Torritix.Obviria.FrameworkCore
{
    /// <summary>
    /// Runs code under the identity of another process's user.
    /// </summary>
    public class ImpersonationContext
    {
        private readonly Process _process;

        private ImpersonationContext(Process process)
        {
            _process = process;
        }

        public static ImpersonationContext From(Process process)
        {
            return new ImpersonationContext(process);
        }

        /// <summary>
        /// Takes on the process owner's identity until the result is disposed.
        /// </summary>
        public IDisposable Impersonate()
        {
            return ProcessToken.Impersonate(_process.Id);
        }
    }
}
