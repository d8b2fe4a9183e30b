/*
 * Declares the callback that receives an updated notify icon context menu item.
 */
using System.Windows.Controls;

namespace Galsatec.Managers.Notifications
{
    public delegate void OnNotifyIcon_ContextMenuItemUpdated(MenuItem menuItem);
}
