/*
 * Declares posting informational Windows app notifications, clearing them asynchronously, and
 * handling the activation a notification raises.
 */
using Microsoft.Windows.AppNotifications;
using System.Threading.Tasks;

namespace TorroRio.Services.WindowsNotification
{
    public interface IWindowsNotificationService
    {
        /// <summary>
        /// The launch and dedupKey parameters are optional and default to null.
        /// </summary>
        void Info(string title, string message, string launch = null, string dedupKey = null);
        Task ClearNotifications();
        void ProcessActivation(AppNotificationActivatedEventArgs e);
    }
}
