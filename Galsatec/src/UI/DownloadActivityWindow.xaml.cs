using System.ComponentModel;
using System.Linq;
using System.Windows;
using Galsatec.Logging;
using Galsatec.Managers.Downloads;
using Galsatec.Properties;
using Galsatec.Utils;

namespace Galsatec.UI
{
    /// <summary>
    /// Lists what each application has downloaded from the drive since start-up, most bytes
    /// first, and follows new downloads while open.
    /// </summary>
    public partial class DownloadActivityWindow : Window
    {
        public event DownloadActivityWindowClosedCallback? DownloadActivityWindowClosed;

        public bool IsClosed { get; private set; } = false;

        public DownloadActivityWindow()
        {
            InitializeComponent();
            Title = "Galsatec - " + Strings.ACTIVITY;
            Refresh();

            DownloadStatsManager.UpdateListeners += DownloadStatsManager_Updated;
            Closing += Window_Closing;
            Closed += Window_Closed;
        }

        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        private void Refresh()
        {
            var rows = DownloadStatsManager.DownloadStats
                .OrderByDescending(item => item.BytesDownloaded)
                .Select(item => new
                {
                    Name = StringUtils.CapitaliseInitialLetter(item.ProcessName),
                    Files = item.FilesDownloaded,
                    Size = item.BytesDownloaded.HumaniseBytes(),
                })
                .ToList();
            DataGridActivity.ItemsSource = rows;
            TextBlockNoActivity.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DownloadStatsManager_Updated(DownloadStatsItem item, long bytes)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (!IsClosed)
                {
                    Refresh();
                }
            });
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            DownloadStatsManager.UpdateListeners -= DownloadStatsManager_Updated;
            IsClosed = true;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            Logger.i("DownloadActivity[CLOSE]: Closed");
            DownloadActivityWindowClosed?.Invoke();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
