/*
 * Declares the callback that receives an arriving ProgressBaseItem notification.
 */
using Galsatec.Models;

namespace Galsatec.Managers.Notifications
{
    public delegate void OnNotifyIcon_NotificationArrived(ProgressBaseItem item);
}
