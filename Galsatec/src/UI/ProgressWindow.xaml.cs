using System.Windows;

namespace Galsatec.UI
{
    /// <summary>
    /// A modeless dialog box that displays a busy indicator and optional message.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Gets whether the user has clicked the Cancel button.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Creates and displays a new progress dialog.
        /// </summary>
        /// <param name="title">The window title, eg "Importing".</param>
        /// <param name="message">The message, eg "Importing to drive G".</param>
        /// <param name="allowCancel">True to show a cancel button, false otherwise.</param>
        public ProgressWindow(string title, string message, bool allowCancel = true)
        {
            InitializeComponent();
            Title = title;
            // Content is taken as given; an empty message leaves the label blank.
            MessageLabel.Content = message;
            CancelButton.Visibility = allowCancel ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Handles a click of the Cancel button.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the owner can read it after the window closes.
            IsCancelled = true;
            Close();
        }
    }
}
