/*
 * Declares the callback for an opened context menu item and its separators, keyed by name.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Galsatec.Managers.Notifications
{
    public delegate void OnNotifyIcon_ContextMenuItemOpened(MenuItem menuItem, Dictionary<string, Separator> separators);
}
