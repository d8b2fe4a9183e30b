/*
 * Asks the user how to resolve a clash between a FileItem and an existing local file, and records
 * the answer in Response. A caller first calls SetFiles, which resets the previous answer and
 * fills in each side's name, size, date, relative age and icon, and then shows the window. A
 * button click sets Response and closes the window. OnClosing hides the window instead of
 * destroying it, so one instance can be reused for many clashes. If SetFiles throws, Response
 * becomes Error and Exception holds the cause.
 */
using Galsatec.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace Galsatec.UI
{
    public partial class FileExistsWindow : Window
    {
        /// <summary>
        /// The user's choice, read once the window is hidden: None while undecided, and Error when
        /// SetFiles failed.
        /// </summary>
        public FileExistsResponse Response { get; protected set; }
        /// <summary>
        /// Holds the exception caught by the last SetFiles call, or null once it succeeds.
        /// </summary>
        public Exception? Exception { get; protected set; }

        public FileExistsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button handlers call Close, so every close passes through here. A choice they
        /// already made is kept, while closing from the title bar with no choice counts as Stop.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (Response == FileExistsResponse.None)
            {
                Response = FileExistsResponse.Stop;
            }
            Visibility = Visibility.Hidden;
            // Cancelling the close keeps the instance alive for the next SetFiles call.
            e.Cancel = true;
        }

        /// <summary>
        /// This must run before each display, because the reused window would otherwise still show
        /// the previous answer and the Apply to all tick.
        /// </summary>
        public void SetFiles(FileItem galsatecFile, FileInfo localFile)
        {
            try
            {
                Exception = null;
                Response = FileExistsResponse.None;
                ApplyToAllCheckBox.IsChecked = false;

                DateTime galsatecDate = galsatecFile.ItemDate();
                DateTime localDate = localFile.LastWriteTime;

                FileExistsText.Text = Galsatec.Managers.i18n.LocaliseManager.
                    LocaliseUsingKeyValue(Properties.Strings.MESSAGE_ITEM_EXISTS, "name", galsatecFile.ItemName,
                    Galsatec.Managers.i18n.LocaliseOptions.None);

                GalsatecFileName.Text = galsatecFile.ItemName;
                GalsatecFileSize.Content = Utils.GalsatecUtils.HumaniseBytes((ulong)galsatecFile.ItemLength);
                GalsatecFileDate.Content = galsatecDate.ToString();

                LocalFileName.Text = localFile.Name;
                LocalFileSize.Content = Utils.GalsatecUtils.HumaniseBytes((ulong)localFile.Length);
                LocalFileDate.Content = localDate.ToString();

                // A negative CompareTo means the item's date is earlier, so the local file is
                // labelled newer. Equal dates fall through to the else branch, which labels the
                // item newer.
                if (galsatecDate.CompareTo(localDate) < 0)
                {
                    GalsatecFileAge.Content = Properties.Strings.OLDER;
                    LocalFileAge.Content = Properties.Strings.NEWER;
                }
                else
                {
                    GalsatecFileAge.Content = Properties.Strings.NEWER;
                    LocalFileAge.Content = Properties.Strings.OLDER;
                }

                // Both sides use the icon of the local file's path.
                var imageSource = Utils.UIUtils.ImageSourceForFile(localFile.FullName);
                if (imageSource != null)
                {
                    GalsatecFileImage.Source = imageSource;
                    LocalFileImage.Source = imageSource;
                }
            }
            catch (Exception ex)
            {
                // Errors are not rethrown, so the caller must check Response for Error.
                Logger.e($"FileExistsWindow:: Failed to set file details. Error={ex.Message}");
                Exception = ex;
                Response = FileExistsResponse.Error;
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            Response = FileExistsResponse.Stop;
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable for three-state check boxes, and null is treated as unticked,
            // so the choice applies to this file only.
            bool? isChecked = ApplyToAllCheckBox.IsChecked;
            if (isChecked != null)
            {
                Response = isChecked.Value ? FileExistsResponse.SkipAll : FileExistsResponse.Skip;
            }
            else
            {
                Response = FileExistsResponse.Skip;
            }

            Close();
        }

        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            bool? isChecked = ApplyToAllCheckBox.IsChecked;
            if (isChecked != null)
            {
                Response = isChecked.Value ? FileExistsResponse.ReplaceAll : FileExistsResponse.Replace;
            }
            else
            {
                Response = FileExistsResponse.Replace;
            }
            Close();
        }

        private void localiseUI()
        {
            Title = Properties.Strings.IMPORT_FILES;
            ApplyToAllCheckBox.Content = Properties.Strings.APPLY_TO_ALL;
            QuestionText.Content = Properties.Strings.WHAT_WOULD_YOU_LIKE_TO_DO;
            StopButton.Content = Properties.Strings.STOP;
            SkipButton.Content = Properties.Strings.SKIP;
            ReplaceButton.Content = Properties.Strings.REPLACE;
        }
    }
}
