/*
 * Declares the parameterless callback raised when a notification is clicked.
 */
namespace Galsatec.Managers.Notifications
{
    public delegate void OnNotifyIcon_NotificationClicked();
}
