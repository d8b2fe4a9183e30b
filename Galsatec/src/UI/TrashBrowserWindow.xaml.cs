/*
 * Shows the trash contents from TrashManager in a WPF grid and keeps that list in step with static
 * events from TrashManager and CacheCleanerManager, with each change run on the UI thread. The
 * constructor fills the list and subscribes to those events, and OnClosed unsubscribes. Rows can
 * be opened with the shell, saved as a copy through a save dialog, or dragged out as a file. After
 * every change, the space label is refreshed from TrashManager's own total.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Trash;
using Galsatec.Properties;
using Galsatec.Utils;
using Application = System.Windows.Application;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Galsatec.UI
{
    public partial class TrashBrowserWindow : Window
    {

        // Whether the window has closed
        public bool IsClosed { get; private set; }

        // Trash items
        private readonly ObservableCollection<TrashItem> TrashItems = new ObservableCollection<TrashItem>();

        // Constructor
        public TrashBrowserWindow()
        {
            InitializeComponent();
            // The list starts as a snapshot in age order, and later additions are appended at the
            // end.
            foreach (TrashItem trashItem in TrashManager.TrashItemsSortedByAge) { TrashItems.Add(trashItem); }
            UpdateTotalSpaceUsed();
            // Binding the ObservableCollection lets the grid follow each Add, Remove and Clear
            // without a manual refresh.
            TrashItemsDataGrid.DataContext = TrashItems;
            // These events are static, so the handlers keep this window reachable until OnClosed
            // removes them.
            TrashManager.TrashItemAddedListener += TrashManager_TrashItemAddedListener;
            TrashManager.TrashClearedListener += TrashManager_TrashClearedListener;
            CacheCleanerManager.DeletedTrashFileListener += CacheCleanerManager_DeletedTrashFileListener;
        }

        // Shows the window and brings to the front
        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        // Stops listeners when the window is closed
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            TrashManager.TrashItemAddedListener -= TrashManager_TrashItemAddedListener;
            TrashManager.TrashClearedListener -= TrashManager_TrashClearedListener;
            CacheCleanerManager.DeletedTrashFileListener -= CacheCleanerManager_DeletedTrashFileListener;
            // Set after unsubscribing; a closed WPF Window cannot be shown again, so this flag
            // tells users of the instance that it is finished.
            IsClosed = true;
        }

        // Removes items when cache cleaner deletes a trash file
        private void CacheCleanerManager_DeletedTrashFileListener(string path)
        {
            // The event may fire on another thread, and the bound collection must only be changed
            // on the UI thread.
            ThreadUtils.RunActionOnUIThread(() =>
            {
                TrashItem item = null;
                foreach (TrashItem trashItem in TrashItems)
                {
                    // string.Equals on two strings is an ordinal, case-sensitive match on the full
                    // path, so a path differing only in case finds no row.
                    if (string.Equals(trashItem.RawFilePath, path))
                    {
                        item = trashItem;
                        break;
                    }
                }
                if (item != null)
                {
                    Logger.i("TrashBrowser: Cache cleaner has deleted: " + item);
                    TrashItems.Remove(item);
                }
                // This runs even when no row matched, because the total comes from TrashManager
                // rather than from this list.
                UpdateTotalSpaceUsed();
            });
        }

        // Removes all the items from this list when the trash is cleared
        private void TrashManager_TrashClearedListener()
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                TrashItems.Clear();
                UpdateTotalSpaceUsed();
            });
        }

        // Adds a new item to this list when one is added
        private void TrashManager_TrashItemAddedListener(TrashItem trashItem)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                TrashItems.Add(trashItem);
                UpdateTotalSpaceUsed();
            });
        }

        // Tries to open the file when a row is double-clicked
        private void TrashItemsDataGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // If the sender is not a DataGridRow or its DataContext is not a TrashItem, item is
            // null and OpenTrashItem does nothing.
            var row = sender as DataGridRow;
            var item = row?.DataContext as TrashItem;
            OpenTrashItem(item);
        }

        // Initiates a drag and drop when a row is clicked and the cursor is moved
        private void TrashItemsDataGridRow_MouseMove(object sender, MouseEventArgs e) {
            // Any move while the left button is held starts a drag, and DoDragDrop blocks until
            // the drop ends.
            if (e.LeftButton == MouseButtonState.Pressed) {
                DragAndDropTrashItemAtRow(sender as DataGridRow);
            }
        }

        // Tries to open the file when the 'open' button is clicked
        private void OpenFile_Click(object sender, RoutedEventArgs e) {
            var item = TrashItemsDataGrid.SelectedItem as TrashItem;
            OpenTrashItem(item);
        }

        // Tries to save the file when the 'save' button is clicked
        private void SaveFile_Click(object sender, RoutedEventArgs e) {
            var item = TrashItemsDataGrid.SelectedItem as TrashItem;
            if (item != null) {
                try {
                    // The WinForms dialog suggests the humanised name and extension, and its
                    // filter comes from SaveFileFilterForItem.
                    var dialog = new System.Windows.Forms.SaveFileDialog {
                        Title = Strings.SAVE_FILE,
                        FileName = item.HumanisedName,
                        DefaultExt = item.FileExtension,
                        RestoreDirectory = true,
                        Filter = SaveFileFilterForItem(item)
                    };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        var path = dialog.FileName;
                        Logger.i($"TrashBrowser: Saving copy of '{item.RawName}' -> '{path}'");
                        // Overwrite is allowed because SaveFileDialog prompts before an existing
                        // file is chosen by default; cancelling the dialog skips the copy.
                        System.IO.File.Copy(item.RawFilePath, path, true);
                    }
                } catch (Exception ex) {
                    // Any failure, from the dialog or the copy, is logged and reported with an
                    // alert that has no owner window.
                    Logger.w("TrashBrowser: Failed to save copy '" + item.RawName + "'. Error=" + (ex.Message));
                    UIUtils.Alert(null, Strings.FAILED_TO_SAVE_FILE, MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
                }
            }
        }

        // Tries to open a trash item in an appropriate application
        private void OpenTrashItem(TrashItem trashItem) {
            if (trashItem != null) {
                Logger.i($"TrashBrowser: Opening {trashItem}");
                ProcessUtils.OpenWithExplorer(trashItem.RawFilePath);
            }
        }

        // Creates a new drag and drop item and starts dragging
        private void DragAndDropTrashItemAtRow(DataGridRow? row) {
            var item = row?.DataContext as TrashItem;
            if (item != null) {
                try {
                    var data = new DataObject();
                    var stringCollection = new StringCollection { item.RawFilePath };
                    // A failure to set the file drop list is ignored, so the plain-text path is
                    // still offered to targets that accept text.
                    try { data.SetFileDropList(stringCollection); } catch { }
                    data.SetText(item.RawFilePath);
                    // Only Copy is offered, and the log records the drop only when the target
                    // reports a copy.
                    if (DragDrop.DoDragDrop(row, data, DragDropEffects.Copy) == DragDropEffects.Copy) {
                        Logger.i($"TrashBrowser: User drag-and-dropped: {item}");
                    }
                } catch (Exception ex) {
                    Logger.w("TrashBrowser: Failed to initiate drag-n-drop '" + item.RawName + "'. Reason:" + ex.Message);
                }
            }
        }

        // Creates the save dialog 'filter' based on the item's file extension (if available)
        private string SaveFileFilterForItem(TrashItem item) {
            var list = new List<string>();
            // Likely extensions are listed only when the item has an extension, so an
            // extensionless item gets only the all-files entry.
            if (item.FileExtension.Length > 0) {
                foreach (var extenion in item.LikelyFileExtensions) {
                    // For example, with Strings.FILES as "Files" and likely extensions jpg and
                    // jpeg, the result is "jpg Files (*.jpg)|*.jpg|jpeg Files (*.jpeg)|*.jpeg|All
                    // Files (*.*)|*.*".
                    list.Add($"{extenion} {Strings.FILES} (*.{extenion})");
                    list.Add("*." + extenion);
                }
            }
            // Last option: show all files
            list.Add("All " + Strings.FILES + " (*.*)");
            list.Add("*.*");
            // The Filter format requires description and pattern pairs separated by pipes, so the
            // list always has an even count.
            return string.Join("|", list);
        }

        // Updates the space used label
        private void UpdateTotalSpaceUsed() {
            // TrashManager.TotalSpaceUsed is a byte count, which HumaniseBytes turns into readable
            // text for the label.
            var totalSpaceUsed = GalsatecUtils.HumaniseBytes(TrashManager.TotalSpaceUsed);
            TotalSpaceUsedLabel.Content = Strings.TOTAL_SPACE_USED + ": " + totalSpaceUsed;
        }

    }

}
