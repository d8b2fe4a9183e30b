/*
 * Shows the notification history in a data grid and keeps it current: the constructor copies
 * NotificationManager.History into a local collection, then appends each newly arrived item on the
 * UI thread and rebinds the grid to a sorted view of the list. While the control is visible, a
 * background loop refreshes the relative times of the shown rows every 30 seconds. The copy button
 * exports the local list as tab-separated text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Utils;

namespace Galsatec.UI {
    /// <summary>
    /// Interaction logic for NotificationsControl.xaml
    /// </summary>
    public partial class NotificationsControl : UserControl {
        /// <summary>
        /// Holds items in arrival order; the grid may be bound to a sorted view of it, but the
        /// clipboard export reads this list directly.
        /// </summary>
        private readonly ObservableCollection<ProgressBaseItem> notificationList = new();
        /// <summary>
        /// Set while a refresh loop is running so that repeated visibility changes do not start a
        /// second loop; guarded by lockObject.
        /// </summary>
        private bool refreshingTimes;
        private readonly object lockObject = new();
        public NotificationsControl() {
            InitializeComponent();
            foreach (var progressBaseItem in NotificationManager.History) {
                notificationList.Add(progressBaseItem);
            }
            DataGridHistory.DataContext = notificationList;
            // The listener may fire off the UI thread, so the add and the rebind are marshalled
            // onto it.
            NotificationManager.NotificationArrivedListener += item => {
                ThreadUtils.RunActionOnUIThread(() => {
                    lock (DataGridHistory) {
                        notificationList.Add(item);
                        DataGridHistory.DataContext = notificationList.OrderBy(x => x);
                    }
                });
            };
            // Deferring UnselectAll to Render priority clears any selection right after it is
            // made, so rows never stay highlighted.
            DataGridHistory.SelectionChanged += (obj, e) => {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action) (() => {
                    DataGridHistory.UnselectAll();
                }));
            };
        }

        /// <summary>
        /// Starts at most one loop per visible period: a hidden control returns at once, and a
        /// running loop is detected through the flag under the lock. The loop checks IsVisible on
        /// the dispatcher before each pass and exits after the control is hidden, clearing the flag
        /// so the next show can start a new loop.
        /// </summary>
        private void refreshTimes() {
            if (!IsVisible) {
                return;
            }
            lock (lockObject) {
                if (refreshingTimes) {
                    return;
                }
                refreshingTimes = true;
            }
            ThreadUtils.RunActionInBackground(async () => {
                // IsVisible and the grid items belong to the UI thread, so both the check and the
                // invalidation go through Dispatcher.Invoke from the background task.
                while (Dispatcher.Invoke(() => IsVisible)) {
                    Dispatcher.Invoke(() => {
                        foreach (var item in DataGridHistory.Items) {
                            if (item is ProgressBaseItem progressItem) {
                                progressItem.InvalidateTime();
                            }
                        }
                    });
                    await Task.Delay(TimeSpan.FromSeconds(30));
                }
                lock (lockObject) {
                    refreshingTimes = false;
                }
            });
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            refreshTimes();
        }

        private void CopyToClipboard_Click(object sender, RoutedEventArgs e) {
            StringBuilder content = new();
            for (int i = 0; i < notificationList.Count; i++) {
                ProgressBaseItem item = notificationList[i];
                // Items without a message are skipped, and line breaks are turned into spaces, so
                // each notification stays on one output line.
                if (item.Message != null) {
                    string message = item.Message.Replace(Environment.NewLine, " ");
                    content.Append(item.Time.ToLocalTime()).Append('\t').Append(item.Icon.ToString()).Append('\t')
                        .Append(message).Append(Environment.NewLine);
                }
            }
            // An empty history leaves the clipboard unchanged.
            if (content.Length > 0) {
                UIUtils.CopyToClipboard(null, content.ToString());
            }
        }
    }
}
