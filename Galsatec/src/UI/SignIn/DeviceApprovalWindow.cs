/*
 * Shows a modal window with a message rendered from markdown and reports which button closed it.
 * The static ShowDialog builds the window, passes the text through SetMarkdownText, blocks until
 * the window closes, then returns the stored result.
 */
using System.Windows;
using Markdown.Xaml;
using Galsatec.Logging;

namespace Galsatec.UI.SignIn
{
    public partial class DeviceApprovalWindow : Window
    {
        /// <summary>
        /// Stays Cancel unless the retry button sets Yes, so closing the window by any other means
        /// also reports Cancel.
        /// </summary>
        MessageBoxResult Result = MessageBoxResult.Cancel;
        
        public DeviceApprovalWindow()
        {
            InitializeComponent();
        }

        public void SetMarkdownText(string markdownText)
        {
            // The markdown text can contain escaped lines (\n) like we have on
            // the server, so unescape them.
            markdownText = markdownText.Replace("\\n", "\n");
            
            var markdown = new Markdown.Xaml.Markdown();
            RichTextMessage.Document = markdown.Transform(markdownText);
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            Close();
        }

        public static MessageBoxResult ShowDialog(string markdownText)
        {
            var window = new DeviceApprovalWindow();
            window.SetMarkdownText(markdownText);
            window.ShowDialog();

            return window.Result;
        }
    }
}
