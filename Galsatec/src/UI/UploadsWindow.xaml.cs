/*
 * Shows the upload queue in a window, fed by UploadManager item and batch progress events that
 * Window_Loaded subscribes to and Window_Closing removes. Rows live in an ObservableCollection
 * bound to the grid. Batch events rebuild that collection from in-progress items plus queued ones,
 * up to a display cap. They rebuild only when the IsDisplayDirty flag or a change in row count
 * calls for it. Item events replace single rows and set the flag when a row's state changes or the
 * row is missing, and all control updates go through ThreadUtils.RunActionOnUIThread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Galsatec.Database;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Uploads;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Utils;
using Galsatec.Settings;
using Galsatec.Logging;
using Environment = System.Environment;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Galsatec.UI
{
    /// <summary>
    /// Interaction logic for UploadsWindow.xaml
    /// </summary>
    public partial class UploadsWindow : Window
    {
        /// <summary>
        /// Set once the Closing handler runs; a WPF window that has closed cannot be shown again,
        /// so holders of this instance can check it before calling ShowWindow.
        /// </summary>
        public bool IsClosed { get; private set; } = false;
        /// <summary>
        /// Starts true so the first non-empty batch event rebuilds the grid; item events set it,
        /// and the batch handler clears it just before rebuilding.
        /// </summary>
        private bool IsDisplayDirty = true;

        private readonly ObservableCollection<DBUploadItem> displayList = new();

        public UploadsWindow()
        {
            InitializeComponent();
            // The grid binds to this collection, so every Clear, Add or replacement below reaches
            // the grid through collection change notifications without further calls.
            DataGridUploads.DataContext = displayList;

            this.Closing += UploadsWindow_Closing;
        }

        public void ShowWindow() 
        {
            this.Show();
            Utils.UIUtils.BringWindowToFront(this);
        }

        private void UploadsWindow_Closing(object? sender, CancelEventArgs e)
        {
            IsClosed = true;
        }

        private void ButtonCancelUploads_Click(object sender, RoutedEventArgs e)
        {
            // On confirmation the button is greyed at once; it returns to the amber style the next
            // time a non-empty batch rebuilds the display.
            if (UIUtils.AlertYN(this, Strings.UPLOADS_CANCEL_ALL_WARNING, MessageBoxImage.Warning, Strings.YES, Strings.NO, SystemSettings.Styles.CButtonRed, SystemSettings.Styles.CButtonDefault) == MessageBoxResult.Yes)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    ButtonCancelUploads.Style = SystemSettings.Styles.ButtonDisabled;
                });

                UploadManager.DeleteAllUploads();
            }
        }

        private void CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Reads uploads from the database rather than from displayList; file names are joined
            // one per line, and nothing is copied when there are none.
            List<DBUploadItem> items = GalsatecDatabase.Uploads.GetUploads(Int32.MaxValue);
            if (items != null)
            {
                StringBuilder sb = new();
                for (int i = 0; i < items.Count; i++)
                {
                    DBUploadItem item = items[i];
                    sb.Append(item.FileName).Append(Environment.NewLine);
                }

                if (sb.Length > 0)
                {
                    UIUtils.CopyToClipboard(null, sb.ToString());
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Removes the handlers added in Window_Loaded; a new delegate over the same method and
            // target compares equal to the one added, so the removal matches.
            UploadManager.ItemProgressHandler -= new OnUploadItemProgress(UploadManager_ItemProgressHandler);
            UploadManager.BatchProgressHandler -= new OnUploadBatchProgress(UploadManger_BatchProgressHandler);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UploadManager.ItemProgressHandler += new OnUploadItemProgress(UploadManager_ItemProgressHandler);
            UploadManager.BatchProgressHandler += new OnUploadBatchProgress(UploadManger_BatchProgressHandler);
        }

        private void UploadManager_ItemProgressHandler(DBUploadItem item)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                try
                {
                    int index = displayList.IndexOf(item);
                    if (index == -1)
                    {   // Item may have been processed by UploadManger_BatchProgressHandler before this
                        // event handler was fired
                        IsDisplayDirty = true;
                        return;
                    }                   

                    // A state change makes the next batch event rebuild the whole list; otherwise
                    // only this row is replaced in place.
                    IsDisplayDirty |= displayList[index].State != item.State;
                    displayList[index] = item;
                }
                catch { }
            });
        }

        private void UploadManger_BatchProgressHandler(List<DBUploadItem> uploadsInProgress, List<DBUploadItem> uploadsInBatch, int totalUploads)
        {
            // Events arriving while the window is hidden are ignored, leaving displayList and the
            // flag unchanged.
            if (IsVisible)
            {
                if (uploadsInBatch.Count == 0)
                {
                    UpdateDisplayForNoUploads();
                    return;
                }

                var updatedList = compileUpdatedList(uploadsInProgress, uploadsInBatch);
                // For example, 5 rows shown and 6 compiled sets the flag even when no item event
                // marked it.
                IsDisplayDirty |= updatedList.Count != displayList.Count;
                if (IsDisplayDirty)
                {
                    // Cleared before the rebuild is queued on the UI thread, so item events
                    // arriving in between can set it again for the next batch.
                    IsDisplayDirty = false;
                    updateDisplayWithUploads(updatedList, totalUploads);
                }
            }
        }

        private void updateDisplayWithUploads(List<DBUploadItem> updatedList, int totalUploads)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ButtonCancelUploads.Style = SystemSettings.Styles.ButtonAmber;

                TextBlockNoUploads.Visibility = Visibility.Collapsed;
                displayList.Clear();
                foreach (var u in updatedList)
                {
                    displayList.Add(u);
                }

                // For example, 25 total with 10 shown gives 15 and the plural text, 24 shown gives
                // 1 and the singular text, and zero or less hides the line.
                var moreUploads = totalUploads - displayList.Count;
                if (moreUploads <= 0)
                {
                    TextBlockMoreUploads.Visibility = Visibility.Collapsed;
                }
                else if (moreUploads == 1)
                {
                    TextBlockMoreUploads.Text = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOAD_QUEUED_SINGULAR, "count", moreUploads.ToString());
                    TextBlockMoreUploads.Visibility = Visibility.Visible;
                }
                else
                {
                    TextBlockMoreUploads.Text = LocaliseManager.LocaliseUsingKeyValue(Strings.UPLOAD_QUEUED_PLURAL, "count", moreUploads.ToString());
                    TextBlockMoreUploads.Visibility = Visibility.Visible;
                }
            });
        }

        private void UpdateDisplayForNoUploads()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                ButtonCancelUploads.Style = SystemSettings.Styles.ButtonDisabled;

                TextBlockNoUploads.Visibility = Visibility.Visible;
                TextBlockMoreUploads.Visibility = Visibility.Collapsed;

                displayList.Clear();
            });
        }

        /// <summary>
        /// Puts every in-progress item first, ignoring the cap, then appends batch items not
        /// already in progress until MaxUploadsToDisplay is reached. For example, with a cap of 10,
        /// 3 in progress and 20 batch items that include those 3, the result holds the 3 plus the
        /// first 7 others. With 12 in progress it holds all 12 and no batch items.
        /// </summary>
        private List<DBUploadItem> compileUpdatedList(List<DBUploadItem> uploadsInProgress, List<DBUploadItem> uploadsInBatch)
        {
            int itemCount = 0;
            List<DBUploadItem> updatedList = new();
            foreach (var progressItem in uploadsInProgress)
            {
                updatedList.Add(progressItem);
                itemCount++;
            }

            foreach (var batchItem in uploadsInBatch)
            {
                if (itemCount >= SystemSettings.UI.MaxUploadsToDisplay)
                    break;

                if (!uploadsInProgress.Contains(batchItem))
                {
                    updatedList.Add(batchItem);
                    itemCount++;
                }
            }
            return updatedList;
        }
    }
}
