using System.Collections.Generic;
using Torritix.Obviria.Interop;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.ServiceShell.Notifications
{
    public enum NotificationType
    {
        None,
        RebootScheduled,
        PendingReboot,
        PendingInstall
    }

    /// <summary>
    /// Tells the logged-on user what an operation left to do.
    /// </summary>
    public static class AppNotifications
    {
        private static readonly Dictionary<NotificationType, string> _Texts = new Dictionary<NotificationType, string>
        {
            { NotificationType.RebootScheduled, "A restart has been scheduled to complete the updates." },
            { NotificationType.PendingReboot, "Restart the computer to complete the updates." },
            { NotificationType.PendingInstall, "Updates are waiting to be installed." }
        };

        /// <summary>
        /// True only when the notification reached a logged-on user.
        /// </summary>
        public static bool TriggerEvent(ApplicationInfo app, NotificationType type)
        {
            return ConsoleSession.Notify($"{app.Name}: {_Texts[type]}");
        }
    }
}
