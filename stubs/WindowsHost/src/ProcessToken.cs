// Stand-in for the Windows token calls (OpenProcessToken, DuplicateToken, ImpersonateLoggedOnUser):
// on this machine a process's user is its effective uid, taken on with seteuid.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Torritix.Obviria.Interop
{
    public static class ProcessToken
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int seteuid(uint euid);

        [DllImport("libc")]
        private static extern uint geteuid();

        /// <summary>
        /// Takes on the effective user of the process until the result is disposed.
        /// </summary>
        public static IDisposable Impersonate(int processId)
        {
            var uidLine = File.ReadLines($"/proc/{processId}/status").First(l => l.StartsWith("Uid:"));
            var uid = uint.Parse(uidLine.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[2]);
            var previous = geteuid();
            if (seteuid(uid) != 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return new Reverter(previous);
        }

        private sealed class Reverter : IDisposable
        {
            private readonly uint _previous;

            public Reverter(uint previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                seteuid(_previous);
            }
        }
    }
}
