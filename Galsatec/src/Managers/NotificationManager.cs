/*
 * Owns the system-tray icon and routes notifications through it. Every Show helper ends in
 * ShowNotification. That method drops a recent repeat of the last message, records the rest in a
 * fixed-size history, informs listeners and, unless the call is silent, shows a balloon on the UI
 * thread. The icon shows online or offline state, or cycles busy frames on a background loop while
 * a busy counter is above zero. InitialiseTaskBarIcon has to run first, because menu setup,
 * balloons, popups and icon updates do nothing while the tray icon is null.
 */
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Net.SSE;
using Galsatec.Utils;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using WindowIcon = System.Drawing.Icon;

using TimeSpan = System.TimeSpan;
using Application = System.Windows.Application;
using Strings = Galsatec.Properties.Strings;
using System.Threading;
using Galsatec.Settings;
using Galsatec.Managers.Cache;
using System.Windows;
using Galsatec.UI;
using Galsatec.Components.Notifications;
using Galsatec.Managers.Duplicate;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Uploads;
using Galsatec.Managers.VersionControl;

namespace Galsatec.Managers.Notifications
{
    internal static class NotificationManager
    {
        /// <summary>
        /// Double-clicking the tray icon opens Explorer on the drive; the command reports that it
        /// can run only while MountManager says the drive is mounted.
        /// </summary>
        private class DoubleClickCommand : ICommand
        {
            public bool CanExecute(object parameter) => MountManager.IsMounted;
            public void Execute(object parameter) => ProcessUtils.StartExplorerWithGalsatecDrive();

            public event EventHandler CanExecuteChanged;
        }
        
        public static event OnNotifyIcon_ContextMenuItemUpdated OnContextMenuItemUpdated;

        private static TaskbarIcon TaskBarIcon { get; set; }

        private static int _tooltipUploads = 0;
        /// <summary>
        /// Write-only: stores the upload count and then refreshes the tooltip.
        /// </summary>
        public static int ToolTipUploads { set { _tooltipUploads = value; UpdateToolTip(); } }

        private static string _toolTip = null;
        public static string ToolTip {
            get => _toolTip;
            set
            {
                // The stored text carries the notification title as a prefix and a trailing
                // newline. For example, with title T and value "Online" it becomes "T: Online"
                // followed by a newline.
                _toolTip = string.Format("{0}: {1}\n", SystemSettings.Notification.Title, value);
                UpdateToolTip();
            }
        }

        private static int _SpinCount { get; set; } = 0;
        /// <summary>
        /// Works as a reference count: each true increments and each false decrements, with a floor
        /// of zero. Animation starts only when the count goes from 0 to 1, and the static icon
        /// returns when it reaches 0. For example, setting true, true, false leaves the count at 1
        /// and the icon keeps spinning.
        /// </summary>
        public static bool SpinIconToIndicateBusy { 
            get => _SpinCount > 0;
            set
            {
                _SpinCount += value ? 1 : -1;
                _SpinCount = Math.Max(_SpinCount, 0);
                if (_SpinCount == 0)
                {
                    UpdateIcon();
                }
                else if (_SpinCount == 1)
                {
                    // Animate
                    AnimateIcon();
                }
            }
        }

        public static event OnNotifyIcon_NotificationArrived NotificationArrivedListener;
        /// <summary>
        /// Holds both shown notifications and completed progress items; its size is set by the
        /// notification settings.
        /// </summary>
        private static FixedSizedQueue<ProgressBaseItem> _History = new FixedSizedQueue<ProgressBaseItem>(SystemSettings.Notification.HistoryLength);
        public static FixedSizedQueue<ProgressBaseItem> History => _History;
        

        /// <summary>
        /// The last message shown and when it was shown; ShowNotification uses both to suppress
        /// repeats.
        /// </summary>
        private static string lastNotification = null;
        private static DateTime lastNotificationTime = DateTime.MinValue;

        /// <summary>
        /// Belongs to the most recent balloon only. Each new balloon replaces it, so clicking
        /// always runs the latest balloon's callback.
        /// </summary>
        private static OnNotifyIcon_NotificationClicked NotificationClickedCallback { get; set; } = null;

        private static bool _online = false;
        /// <summary>
        /// Setting this redraws the icon and records a silent status message. That message is
        /// suppressed if the same status was recorded within the repeat interval.
        /// </summary>
        public static bool Online
        {
            get => _online;
            set
            {
                _online = value;
                string tooltip;

                if (_online)
                {
                    tooltip = $"{Strings.GALSATEC_IS_ONLINE} ({Configuration.DriveLetter})";
                }
                else
                {
                    tooltip = Strings.GALSATEC_IS_OFFLINE;
                }

                UpdateIcon();
                ShowInfo(tooltip, true, true);
            }
        }

        private static ContextMenu _contextMenu = null;
        /// <summary>
        /// Loaded lazily from the tray-menu resource dictionary. If loading fails, the error is
        /// logged and null is returned, so the next access tries again.
        /// </summary>
        private static ContextMenu ContextMenu
        {
            get {
                if (_contextMenu == null)
                {
                    try
                    {
                        _contextMenu = (ContextMenu)((ResourceDictionary)Application.LoadComponent(
                            new Uri(
                                SystemSettings.Notification.SystemTrayMenuResources, 
                                UriKind.Relative)))["NotificationMenu"];   
                    }
                    catch (Exception e)
                    {
                        Logger.e($"NotificationManager:: Failed to create context menu: {e.Message}");
                    }
                }

                return _contextMenu;
            }
        }

        /// <summary>
        /// Runs on the UI thread. A second call logs an error and returns without running the
        /// completion. On the first call the completion runs on a background thread, after the
        /// progress handlers are subscribed.
        /// </summary>
        public static void InitialiseTaskBarIcon(string initialMessage, Action completion)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (TaskBarIcon != null)
                {
                    Logger.e("NotificationManager: Attempt to initialise again!");
                    return;
                }


                Logger.i("NotificationManager: Initialising TaskBar Icon!");

                TaskBarIcon = new TaskbarIcon();
                TaskBarIcon.Icon = SystemSettings.Notification.Icon.Offline;
                TaskBarIcon.NoLeftClickDelay = false;

                TaskBarIcon.DoubleClickCommand = new DoubleClickCommand();
                // Right-click opens the context menu and left-click opens the tray popup (set
                // below), so the gestures stay separate.
                TaskBarIcon.MenuActivation = PopupActivationMode.RightClick;

                TaskBarIcon.ContextMenu = ContextMenu;
                TaskBarIcon.TrayBalloonTipClicked += TaskBarIcon_TrayBalloonTipClicked;
                TaskBarIcon.TrayPopup = new NotificationPopup();
                TaskBarIcon.TrayPopupOpen += TaskBarIcon_TrayPopupOpen;

                TaskBarIcon.PopupActivation = PopupActivationMode.LeftClick;
                // Setting ToolTip before the first message gives the icon its disconnected text
                // from the start.
                ToolTip = Strings.DRIVE_DISCONNECTED;

                ShowSilentInfo(initialMessage);

                UploadManager.ItemProgressHandler += OnNotificationItemProgress;
                VersionControlManager.ItemProgressHandler += OnNotificationItemProgressWithErrorCheck;
                DuplicateManager.ItemProgressHandler += OnNotificationItemProgressWithErrorCheck;

                ThreadUtils.RunActionInBackground(() =>
                {
                    completion?.Invoke();
                });
            });
        }        

        /// <summary>
        /// Named separators are collected into a dictionary so the opened callback can show or hide
        /// them per item; two separators with the same name make Add throw. A click calls the
        /// caller's handler first and then raises OnContextMenuItemUpdated.
        /// </summary>
        public static void SetupMenu(OnNotifyIcon_ContextMenuItemOpened menuItemOpened, OnNotifyIcon_ContextMenuItemUpdated menuItemClicked)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (TaskBarIcon == null)
                {
                    Logger.w($"Notifications[SetUp] Cannot setup menu when uninitialised");
                    return;
                }

                var menuSeparators = new Dictionary<string, Separator>();
                foreach (var item in ContextMenu.Items)
                {
                    if (item is Separator separator && !String.IsNullOrWhiteSpace(separator.Name))
                    {
                        menuSeparators.Add(separator.Name, separator);
                    }
                }

                foreach (var entry in ContextMenu.Items)
                {
                    if (entry is MenuItem item)
                    {
                        item.Click += (sender, args) =>
                        {
                            menuItemClicked?.Invoke(item);
                            OnContextMenuItemUpdated?.Invoke(item);
                        };
                    }
                }

                // Each time the menu opens, every MenuItem is passed to the callback together with
                // the separator dictionary.
                TaskBarIcon.ContextMenu.Opened += (sender, args) =>
                {
                    if (menuItemOpened != null)
                    {
                        foreach (var item in ContextMenu.Items)
                        {
                            if (item is MenuItem menuItem)
                            {
                                menuItemOpened.Invoke(menuItem, menuSeparators);
                            }
                        }
                    }
                };
            });
        }

        public static void ShowPopup()
        {
            TaskBarIcon?.ShowTrayPopup();
        }

        public static void ClosePopup()
        {
            TaskBarIcon?.CloseTrayPopup();
        }

        /// <summary>
        /// Does nothing if the icon was never created. Otherwise the icon is hidden and disposed on
        /// the UI thread and set to null, so later calls become no-ops.
        /// </summary>
        public static void Exit()
        {
            if (TaskBarIcon != null)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    try
                    {
                        TaskBarIcon.Visibility = System.Windows.Visibility.Collapsed;
                        TaskBarIcon.Dispose();
                        TaskBarIcon = null;
                    }
                    catch (Exception e)
                    {
                        Logger.e($"Failed to shutdown notification manager. {e.Message}");
                    }
                });
            }
        }


        /// <summary>
        /// These three only write to the log; they add nothing to the history and show no balloon.
        /// </summary>
        public static void LogInfo(string message) => LogNotification("Info", message);
        public static void LogWarning(string message) => LogNotification("Warn", message);
        public static void LogError(string message) => LogNotification("Error", message);

        /// <summary>
        /// Errors always show a balloon, and repeats within the interval are suppressed.
        /// </summary>
        public static void ShowError(string message, OnNotifyIcon_NotificationClicked callback = null) => 
            ShowNotification(BalloonIcon.Error, "Error", message, false, true, callback);

        public static void ShowInfo(string message, bool ignoreRepeat = true, bool silent = false, OnNotifyIcon_NotificationClicked callback = null) =>
            ShowNotification(BalloonIcon.Info, "Info", message, silent, ignoreRepeat, callback);

        public static void ShowWarning(string message, bool silent, OnNotifyIcon_NotificationClicked callback = null) =>
            ShowNotification(BalloonIcon.Warning, "Warn", message, silent, true, callback);

        public static void ShowWarning(string message, bool silent, bool ignoreRepeat, OnNotifyIcon_NotificationClicked callback = null) =>
            ShowNotification(BalloonIcon.Warning, "Warn", message, silent, ignoreRepeat, callback);

        public static void ShowWarning(string message, OnNotifyIcon_NotificationClicked callback = null) =>
            ShowNotification(BalloonIcon.Warning, "Warn", message, false, true, callback);

        public static void ShowSilentInfo(string message, bool updateTooltip = false, OnNotifyIcon_NotificationClicked callback = null)
        {
            ShowNotification(BalloonIcon.Info, "Info", message, true, true, callback);
            
            if (updateTooltip)
            {
                ToolTip = message;
            }
        }

        public static void ShowSilentWarning(string message, OnNotifyIcon_NotificationClicked callback = null) => 
            ShowNotification(BalloonIcon.Warning, "Warn", message, true, true, callback);

        public static void ShowSilentError(string message, OnNotifyIcon_NotificationClicked callback = null) => 
            ShowNotification(BalloonIcon.Error, "Error", message, true, true, callback);

        /// <summary>
        /// A notice sent by the server: kept in the history like the others, shown under its own title.
        /// </summary>
        public static void ShowEvent(string title, string message)
        {
            // Recorded silently with ignoreRepeat false, so each event reaches the history even
            // when its text repeats. The single balloon comes from the next call, with the
            // caller's title.
            ShowNotification(BalloonIcon.Info, "Event", message, true, false, null);
            PopupNotification(title, message, BalloonIcon.Info);
        }

        /// <summary>
        /// Writes one tab-separated line per history item: local time, icon, message, in the order
        /// the queue enumerates them.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            foreach(var notification in History)
            {
                var msg = $"{notification.Time.ToLocalTime()}\t{notification.Icon.ToString()}\t{notification.Message}";
                await streamWriter.WriteLineAsync(msg);
            }
        }

        private static void LogNotification(string level, string message) => Logger.d1($"NotificationManager: [{level}]: {message}");

        /// <summary>
        /// An identical message with ignoreRepeat set, arriving within
        /// MinAgeWhenShowingRepeatMessage of the last one, is dropped completely: no log, history
        /// entry, listener call or balloon. For example, with a 5 s setting, a copy after 3 s is
        /// dropped and one after 6 s is shown. Any other message is shown and becomes the new last
        /// one.
        /// </summary>
        private static void ShowNotification(BalloonIcon messageIcon, string level, string message, bool silent, bool ignoreRepeat, OnNotifyIcon_NotificationClicked callback)
        {
            var now = DateTime.Now;
            var minIntervalBeforeRepeatCanBeShown = SystemSettings.Notification.MinAgeWhenShowingRepeatMessage;

            if (lastNotification != null && message.Equals(lastNotification))
            {
                // Ignore notification if the last one is the same (and recent)
                if(ignoreRepeat && now.Subtract(lastNotificationTime) < minIntervalBeforeRepeatCanBeShown)
                {
                    return;
                }
            }

            LogNotification(level, $"Show:: {message}");

            // Updated only when a message is shown, so suppressed repeats do not extend the
            // suppression window.
            lastNotification = message;
            lastNotificationTime = now;

            var item = new NotificationItem(messageIcon, message);
            History.Enqueue(item);
            NotificationArrivedListener?.Invoke(item);

            if (!silent)
            {
                PopupNotification(SystemSettings.Notification.Title, message, messageIcon, callback);
            }
        }

        private static void TaskBarIcon_TrayPopupOpen(object sender, System.Windows.RoutedEventArgs e)
        {
            if (TaskBarIcon != null) {
                TaskBarIcon.TrayPopup.Visibility = System.Windows.Visibility.Visible;
            }            
        }

        private static void UpdateToolTip()
        {
        }

        /// <summary>
        /// Closes any balloon already on screen and swaps in the new click callback at the same
        /// moment, so a click can only reach the balloon now showing.
        /// </summary>
        private static void PopupNotification(string title, string message, BalloonIcon balloonIcon, OnNotifyIcon_NotificationClicked callback = null)
        {
            if(TaskBarIcon != null)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    TaskBarIcon.CloseBalloon();
                    NotificationClickedCallback = callback;
                    TaskBarIcon.ShowBalloonTip(title, message, balloonIcon);
                });
            }
        }

        private static void TaskBarIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            NotificationClickedCallback?.Invoke();
        }

        /// <summary>
        /// Skips the redraw while busy, because the animation loop controls the icon then.
        /// </summary>
        public static void RefreshIcon()
        {
            if (!SpinIconToIndicateBusy)
            {
                UpdateIcon();
            }
        }

        /// <summary>
        /// Loops while the busy count is above zero, stepping the frame index with wraparound. With
        /// 4 frames the order is 0, 1, 2, 3, 0 and so on, with a delay after each frame. When the
        /// count drops to zero the loop ends and the setter restores the static icon.
        /// </summary>
        private static void AnimateIcon()
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                int busyIconIndex = 0;

                while (SpinIconToIndicateBusy)
                {
                    // Animate icon here
                    UpdateIcon(busyIconIndex);
                    busyIconIndex++;
                    busyIconIndex %= SystemSettings.Notification.Icon.BusyIcons.Count;

                    Thread.Sleep(SystemSettings.Notification.Icon.BusyAnimationDelay);
                }
            });
        }

        /// <summary>
        /// An index of -1 while busy leaves the icon unchanged, so only the animation loop swaps
        /// frames. Each chosen icon passes through AddIndicatorToIcon before it is assigned.
        /// </summary>
        private static void UpdateIcon(int busyIconIndex = -1)
        {
            if (TaskBarIcon != null) {
                WindowIcon icon = null;

                if (SpinIconToIndicateBusy)
                {
                    if(busyIconIndex != -1)
                    {
                        icon = SystemSettings.Notification.Icon.BusyIcons[busyIconIndex];
                    }
                }
                else if(Online)
                {
                    icon = SystemSettings.Notification.Icon.Online;
                }
                else
                {
                    icon = SystemSettings.Notification.Icon.Offline;
                }

                if (icon != null)
                {
                    TaskBarIcon.Icon = ServerSentEvents.AddIndicatorToIcon(icon);
                }
            }
        }

        /// <summary>
        /// Only completed uploads are recorded; other states are ignored. These items skip
        /// ShowNotification, so there is no repeat check and no balloon.
        /// </summary>
        private static void OnNotificationItemProgress(ProgressBaseItem item)
        {
            if(item.State == ProgressState.Complete)
            {
                // It is known to have completed successfully

                History.Enqueue(item);
                NotificationArrivedListener?.Invoke(item);
            }
        }

        /// <summary>
        /// Like the upload handler, except that failures are also shown as an error balloon through
        /// ShowError, where repeat suppression applies.
        /// </summary>
        private static void OnNotificationItemProgressWithErrorCheck(ProgressBaseItem item)
        {
            if (item.State == ProgressState.Complete)
            {
                // It is known to have completed successfully

                History.Enqueue(item);
                NotificationArrivedListener?.Invoke(item);
            }
            else if (item.State == ProgressState.Failed)
            {
                ShowError(item.Message);
            }
        }
    }
}
