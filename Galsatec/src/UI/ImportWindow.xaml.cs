/*
 * Shows import progress by implementing the GalsatecImportInterface callbacks. Each callback runs
 * its UI changes through RunActionOnUIThread, so it can be called from a non-UI thread.
 * ImportPrepareStarting sets DestinationName, which later progress text depends on. Preparation
 * shows an indeterminate bar, and ImportItemsStarting switches to a byte-based bar that
 * ImportItemsProgress and ImportItemsRemaining update. The run ends with ImportItemsFinished, or
 * ImportItemsFailed reports a failure. The Cancel button and a No answer to the failure alert both
 * call ImportManager.Cancel.
 */
using Galsatec.Interfaces;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace Galsatec.UI
{
    public partial class ImportWindow : Window, GalsatecImportInterface
    {
        public string DestinationName
        {
            get;
            protected set;
        }

        public ImportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing only hides the window, so the same instance can report a later import.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Visibility = Visibility.Hidden;
            e.Cancel = true;
        }

        public void ImportPrepareStarting(string destination)
        {
            // This is set on the calling thread before the UI work is queued, and it keeps only
            // the last path segment, so C:\Out\Photos becomes Photos.
            DestinationName = Path.GetFileName(destination);
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                WindowState = WindowState.Normal;

                ProgressText1.Content = Managers.i18n.LocaliseManager.
                    LocaliseUsingKeyValue(Properties.Strings.IMPORT_PREPARING, "file", DestinationName, 
                    Managers.i18n.LocaliseOptions.None);

                ProgressText2.Visibility = Visibility.Hidden;
                ImportProgress.IsIndeterminate = true;
            });
        }

        public void ImportPrepareProgress(int itemCount)
        {
            // The text refreshes only when itemCount is a positive multiple of 10, so 10 and 20
            // update it while 0 and 7 are ignored.
            if (itemCount > 0 && itemCount % 10 == 0)
            {
                Utils.ThreadUtils.RunActionOnUIThread(() =>
                {
                    ProgressText2.Visibility = Visibility.Visible;
                    if (itemCount == 1)
                    {
                        ProgressText2.Content = Managers.i18n.LocaliseManager.
                            LocaliseUsingKeyValue(Properties.Strings.IMPORT_PREPARING_COUNT_SINGLE, 
                            "count", $"{itemCount}", Managers.i18n.LocaliseOptions.None);
                    }
                    else
                    {
                        ProgressText2.Content = Managers.i18n.LocaliseManager.
                            LocaliseUsingKeyValue(Properties.Strings.IMPORT_PREPARING_COUNT_PLURAL,
                            "count", $"{itemCount}", Managers.i18n.LocaliseOptions.None);
                    }
                });
            }
        }

        public void ImportPrepareFinished(int itemCount)
        {
            // The final count appears only when it passes the same multiple-of-10 test, so a total
            // of 25 leaves 20 on screen.
            ImportPrepareProgress(itemCount);
        }

        public void ImportItemsStarting(string destination, int itemCount, ulong byteCount)
        {
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                // This sets the remaining-count text, and ImportItemsProgress below then sets
                // Maximum to byteCount and Value to 0 for a determinate bar.
                ImportItemsRemaining(itemCount);

                ImportProgress.IsIndeterminate = false;
                ImportProgress.Minimum = 0;

                ImportItemsProgress(0, byteCount);

                ProgressText2.Visibility = Visibility.Visible;
            });
        }

        public void ImportItemsProgress(ulong bytesProcessed, ulong bytesTotal)
        {
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                ProgressText2.Content = Utils.GalsatecUtils.HumaniseBytes(bytesProcessed) + " of " + Utils.GalsatecUtils.HumaniseBytes(bytesTotal);
                // Maximum is reset on every call, so the bar always scales to the bytesTotal
                // passed in.
                ImportProgress.Maximum = bytesTotal;
                ImportProgress.Value = bytesProcessed;
            });
        }

        public void ImportItemsRemaining(int itemRemainingCount)
        {
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                // Only an exact count of 1 uses the singular string, and 0 uses the plural one.
                if (itemRemainingCount == 1)
                {
                    ProgressText1.Content = Managers.i18n.LocaliseManager.
                        LocaliseUsingKeysAndValues(Properties.Strings.IMPORT_PROGRESS_SINGLE,
                        ["count", "destination"],
                        [$"{itemRemainingCount}", DestinationName ?? string.Empty],
                        Managers.i18n.LocaliseOptions.None);
                }
                else
                {
                    ProgressText1.Content = Managers.i18n.LocaliseManager.
                        LocaliseUsingKeysAndValues(Properties.Strings.IMPORT_PROGRESS_PLURAL,
                        ["count", "destination"],
                        [$"{itemRemainingCount}", DestinationName ?? string.Empty],
                        Managers.i18n.LocaliseOptions.None);
                }
            });
        }

        public void ImportItemsFinished(int successCount, int failCount, int skippedCount)
        {
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                // Close only hides the window, through OnClosing, before the summary alert appears
                // with no owner.
                Close();

                string message = Managers.i18n.LocaliseManager.
                LocaliseUsingKeysAndValues(Properties.Strings.MESSAGE_IMPORT_SUMMARY, 
                    ["success", "failed", "skipped"], 
                    [$"{successCount}", $"{failCount}", $"{skippedCount}"],
                    Managers.i18n.LocaliseOptions.None);

                Utils.UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        public void ImportItemsFailed(string importPath, Exception ex)
        {
            Utils.ThreadUtils.RunActionOnUIThread(() =>
            {
                string message =  Managers.i18n.LocaliseManager.
                    LocaliseUsingKeysAndValues(Properties.Strings.MESSAGE_IMPORT_FAILED, 
                    ["file", "reason"],
                    [importPath, ex.Message],
                    Managers.i18n.LocaliseOptions.None);

                var result = Utils.UIUtils.AlertYN(this, message, MessageBoxImage.Error, 
                    Properties.Strings.OK, Properties.Strings.STOP,
                    Settings.SystemSettings.Styles.CButtonDefault,
                    Settings.SystemSettings.Styles.CButtonRed);

                // Only a No result cancels the whole import, and any other result lets it
                // continue.
                if (result == MessageBoxResult.No)
                {
                    Managers.Import.ImportManager.Cancel();
                }
            });
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // This asks the manager to cancel without closing the window, which stays until a
            // finish callback closes it.
            Managers.Import.ImportManager.Cancel();
        }
    }
}
