/*
 * Delegate types that managers and the UI use to call back into each other. For example,
 * MountManager passes MountOperationCallback null on success, or the exception that ended a mount
 * or unmount.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Galsatec.Models;

namespace Galsatec.Managers
{
    public delegate void DownloadProgressHandler(DownloadItem downloadItem);

    public delegate void FilesystemManagerCallback(bool isSuccess);

    public delegate void MountFailedCallback(string driveRoot);

    public delegate void OfflineCallback();

    public delegate void OnNotifyIcon_ContextMenuItemOpened(MenuItem menuItem, Dictionary<string, Separator> separators);

    public delegate void OnNotifyIcon_ContextMenuItemUpdated(MenuItem menuItem);

    public delegate void OnNotifyIcon_NotificationArrived(ProgressBaseItem item);

    public delegate void OnNotifyIcon_NotificationClicked();

    public delegate void OnStateChange(StartupState state);

    public delegate void MountOperationCallback(Exception ex);
}
