using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Galsatec.Managers;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Credentials;
using Galsatec.Managers.Dokany;
using Galsatec.Managers.Startup;
using Galsatec.Managers.Downloads;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Office;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Security;
using Galsatec.Managers.Process;
using Galsatec.Managers.Trash;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Updates;
using Galsatec.Managers.VersionControl;
using Galsatec.Managers.WebServer;
using Galsatec.Settings;
using static Galsatec.Settings.SystemSettings;
using Galsatec.Utils;
using Galsatec.Logging;
using Galsatec.Properties;


namespace Galsatec.UI
{
    public partial class AboutGalsatecWindow : Window
    {

        public AboutGalsatecWindow()
        {
            InitializeComponent();

            int currentYear = DateTime.Now.Year;
            TextCopyright.Text = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_COPYRIGHT_YEAR, "year", currentYear.ToString(), LocaliseOptions.WrapAfterFirstSentence);
            // The version label is the localized VERSION text, a space, then the application
            // version from Configuration.
            var builder = new System.Text.StringBuilder(Strings.VERSION);
            builder.Append(' ').Append(Configuration.GetAppVersion());
            TextVersion.Text = builder.ToString();
        }


        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Only the Credits button sets true, so a caller reading the dialog result can tell
            // Credits apart from OK and diagnostics.
            this.DialogResult = false;
            Close();
        }


        private void ButtonCredits_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }


        private void ButtonZipDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // The About window is closed before the save prompt, so the prompt is shown without
            // it.
            this.DialogResult = false;
            Close();

            PromptUserToCreateSupportBundlePath();
        }


        private void PromptUserToCreateSupportBundlePath()
        {
            try
            {
                // AddExtension together with DefaultExt "zip" appends .zip when the user types a
                // name without an extension. The suggested name comes from
                // StringForSupportBundleFileName.
                var fileDialog = new SaveFileDialog
                {
                    Title = Strings.GENERATE_SUPPORT_BUNDLE,
                    InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    AddExtension = true,
                    Filter = $"{Strings.SUPPORT_BUNDLE_FILES} (*.zip)|*.zip",
                    DefaultExt = "zip",
                    DereferenceLinks = true,
                    FileName = StringForSupportBundleFileName()
                };
                // Any result other than OK, such as Cancel, returns without creating anything.
                var result = fileDialog.ShowDialogOnTop();
                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Generation runs off the UI thread. The catch below covers building and showing
                // the dialog, while failures during archive writing are caught inside
                // GenerateSupportBundle.
                ThreadUtils.RunActionInBackground(() => { GenerateSupportBundle(fileDialog.FileName); });
            }
            catch (Exception ex)
            {
                // Only the message is logged here, and no alert is shown.
                Logger.e("Failed to create support bundle. Error=" + ex.Message);
            }
        }


        private async Task GenerateSupportBundle(string supportBundleName)
        {
            // Pause is matched by Resume in the finally block, so logging restarts on success,
            // cancellation and failure alike.
            Logger.Pause();
            Logger.i("Generating Support Bundle: " + supportBundleName);

            try
            {
                UIUtils.ShowBusyCursor(true);
                // CreateArchive is called on the chosen path and hands the open archive to
                // AddItemsToZipArchive, which fills it.
                await supportBundleName.CreateArchive(AddItemsToZipArchive);
                UIUtils.ShowBusyCursor(false);

                // The success prompt is reached only when every archive step finished without
                // throwing.
                ShowGenerateSupportBundleOutcome(supportBundleName, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged, with no alert, and the finally block still resets
                // the cursor.
                Logger.e("Support bundle cancelled");
            }
            catch (Exception ex)
            {
                Logger.e("Failed to generate support bundle. Error:" + ex.Message);

                UIUtils.ShowBusyCursor(false);
                // Passing the exception makes ShowGenerateSupportBundleOutcome show the error
                // alert instead of the success prompt.
                ShowGenerateSupportBundleOutcome(supportBundleName, false, ex);
            }
            finally
            {
                Logger.Resume();
                // This resets the busy cursor on every path, including cancellation, where no
                // earlier reset runs.
                UIUtils.ShowBusyCursor(false);
            }
        }

        private void ShowGenerateSupportBundleOutcome(string supportBundleName, bool success, Exception ex = null)
        {
            // The branch depends on whether ex is set, so a call without an exception always shows
            // the success prompt.
            if (ex != null)
            {
                // The bundle is generated on a background thread, so alerts are marshalled to the
                // UI thread.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    var message = LocaliseManager.LocaliseUsingKeyValue(Strings.SUPPORT_BUNDLE_ERROR, "error", ex.Message, LocaliseOptions.None);
                    UIUtils.Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error, System.Windows.HorizontalAlignment.Center);
                });
            }
            else
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    // Yes corresponds to the "Open location" button, which opens Explorer with the
                    // new zip selected.
                    if (UIUtils.AlertYN(null, Strings.SUPPORT_BUNDLE_SUCCESS,
                        MessageBoxImage.Information, Strings.OPEN_LOCATION, Strings.OK,
                        SystemSettings.Styles.CButtonDefault,
                        SystemSettings.Styles.CButtonDefault) == MessageBoxResult.Yes)
                    {
                        ProcessUtils.StartExplorerWithSelectedFile(supportBundleName);
                    }
                });
            }
        }


        private string StringForSupportBundleFileName()
        {
            // The Windows user name is used when there is no user profile or its display name is
            // null.
            var user = LoginManager.UserProfile?.NiceDisplayName ?? Environment.UserName;
            // This 14-digit timestamp runs from year to seconds, so bundle names sort in creation
            // order.
            var date = DateTime.Now.ToString("yyyyMMddHHmmss");
            return $"GalsatecSupportBundle({Configuration.ProcessArchitecture}) - {user} ({date}).zip";
        }


        private async Task AddItemsToZipArchive(System.IO.Compression.ZipArchive archive)
        {
            int completed = 0;
            // This count is used only as the divisor in the progress log. There are 34 numbered
            // steps, including one per Dokany branch, so the final step logs 34 of 34 (100%). Keep
            // the count in step when adding or removing entries.
            int totalTasks = 34;
            // The first call passes a null task, so it only logs item 0 and awaits nothing.
            Task task = null;

            // Prepare
            await ProcessZipTask(task, 0, totalTasks);

            // Each entry is started and then awaited before the next one, so entries are written
            // one at a time in this order.
            task = archive.AddEntryToArchive("ProcessInfo.txt", ProcessInfoManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("ProcessFilter.txt", ProcessFilterManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("DownloadStatistic.txt", DownloadStatsManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("Notifications.txt", NotificationManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("SecurityInfo.txt", SecurityManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("WindowsRegistry.txt", WindowsRegistrySettings.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("Bookmarks.txt", BookmarkManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("OfficeOnline.txt", OfficeCloudDocumentManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("VersionControl.txt", VersionControlManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("Filesystem.txt", FileSystemManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("SigningKeys.txt", SigningKeySettings.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("UserProfile.txt", LoginManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("CacheDetails.txt", CacheCleanerManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            // UpdateManager's writer is reached through its Instance, unlike the other managers
            // listed here.
            task = archive.AddEntryToArchive("Updates.txt", UpdateManager.Instance.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("TrashInfo.txt", Managers.Trash.TrashManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("IPAddresses.txt", NetUtils.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("OfflineFiles.txt", OfflineFilesManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("CredentialsManager.txt", CredentialsManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("MetadataStats.txt", MetadataStatsManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("KestrelServer.txt", Managers.WebServer.KestrelServer.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddEntryToArchive("Mashlets.txt", MashletsManager.WriteInfoToSupportBundleStream);
            await ProcessZipTask(task, ++completed, totalTasks);

            // Dokany
            if (DokanyManager.RegistrySettingsMatchExpectedValues())
            {
                // Both branches use the same writer, and only the entry name differs. Each branch
                // counts as one step, so the total stays 34.
                task = archive.AddEntryToArchive("Dokany.txt", DokanyManager.WriteInfoToSupportBundleStream);
                await ProcessZipTask(task, ++completed, totalTasks);
            }
            else
            {
                task = archive.AddEntryToArchive("Dokany --- Check Settings ---.txt", DokanyManager.WriteInfoToSupportBundleStream);
                await ProcessZipTask(task, ++completed, totalTasks);
            }


            // Dokany dependency checks
            if (DokanyDependenciesManager.AreVitalDLLsInstalled())
            {
                task = archive.AddEntryToArchive("Dokany Dependencies.txt", DokanyDependenciesManager.WriteInfoToSupportBundleStream);
                await ProcessZipTask(task, ++completed, totalTasks);
            }
            else
            {
                // The "missing" entry name records that AreVitalDLLsInstalled returned false, but
                // the same dependency report is still written.
                task = archive.AddEntryToArchive("Dokany Dependencies --- missing ---.txt", DokanyDependenciesManager.WriteInfoToSupportBundleStream);
                await ProcessZipTask(task, ++completed, totalTasks);
            }


            // Windows Events
            task = archive.AddWindowsEventsToArchive("WelriNia.txt", WindowsEvents.WelriNia.ShouldIncludeInSupportBundle,
                WindowsEvents.WelriNia.Log, WindowsEvents.WelriNia.EntrySource, 500);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddWindowsEventsToArchive("MicrosoftOffice.txt", WindowsEvents.MicrosoftOffice.ShouldIncludeInSupportBundle,
                WindowsEvents.MicrosoftOffice.Log, WindowsEvents.MicrosoftOffice.EntrySource, 500);
            await ProcessZipTask(task, ++completed, totalTasks);


            //
            // Logs Files
            //

            // User Settings
            var propertiesToOmit = new List<string> { "authtoken", "refreshtoken" };
            // The settings backup is stored as UserSettings.txt, and the list of property names is
            // passed so the helper can leave those values out of the copy.
            task = archive.AddFileToArchive(SystemSettings.Database.BackupSettings, "UserSettings.txt", propertiesToOmit);
            await ProcessZipTask(task, ++completed, totalTasks);

            // Office Addin logging
            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Word.LoggingFilename);
            // Each Office add-in has a current log and a backup log. These calls pass no entry
            // name, so the helper chooses one.
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Word.LoggingFilenameBackup);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Excel.LoggingFilename);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Excel.LoggingFilenameBackup);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Powerpoint.LoggingFilename);
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Office.Addins.Powerpoint.LoggingFilenameBackup);
            await ProcessZipTask(task, ++completed, totalTasks);

            // Diagnostic logging
            task = archive.AddFileToArchive(SystemSettings.Diagnostics.LoggingFilename);
            // The application's own diagnostic log and its backup are added last.
            await ProcessZipTask(task, ++completed, totalTasks);

            task = archive.AddFileToArchive(SystemSettings.Diagnostics.LoggingFilenameBackup);
            await ProcessZipTask(task, ++completed, totalTasks);
        }

        /// <summary>
        /// Completed and total are floats so the percentage is not truncated by integer division:
        /// 17 of 34 gives 50, where int division would give 0.
        /// </summary>
        private async Task ProcessZipTask(Task task, float completed, float total)
        {
            var percent = (completed / total) * 100f;
            Logger.i($"SupportBundle: Adding Content - Item {completed} of {total} ({percent}%)");
            // A null task only logs progress.
            if (task != null)
            {
                await task;
                // Yielding after each entry lets other queued work run between archive steps.
                await Task.Yield();
            }
        }
    }
}
