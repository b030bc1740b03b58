using System.Linq;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyDCU.Common
{
    public static class Constants
    {
        /// <summary>
        /// The wait before a scheduled reboot; each value is the delay in minutes.
        /// </summary>
        public enum RebootWaitOption
        {
            RebootNone = 0,
            Reboot15Minutes = 15,
            Reboot1Hour = 60,
            Reboot3Hours = 180
        }

        public static class Client
        {
            private static readonly string[] _UpdateClients = { "Torritix Update", "Torritix.DU" };

            /// <summary>
            /// True for the vendor's own update client applications.
            /// </summary>
            public static bool IsOneOfOurs(string appName)
            {
                return _UpdateClients.Contains(appName);
            }
        }
    }
}
