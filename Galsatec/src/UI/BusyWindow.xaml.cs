/*
 * Shows a transparent, borderless, topmost overlay that covers a parent window and displays a busy
 * message with animated dots or a progress bar. The constructor subscribes to the parent's move,
 * resize, state and closing events. These keep the overlay on top of the parent, match its
 * minimized or maximized state, and close it with the parent. OnClosed removes those subscriptions
 * and drops the parent reference. Show queues its UI work on the application dispatcher, but
 * UpdateProgress changes controls directly.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Utils;
using System.ComponentModel;

namespace Galsatec.UI
{
    public partial class BusyWindow : Window
    {
        private Window ParentWindow { get; set; }

        public BusyWindow(Window parentWindow, double width = 400)
        {
            InitializeComponent();

            // AllowsTransparency only works with WindowStyle.None and can only be set before the
            // window is shown, which is why it is set here in the constructor.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStyle = WindowStyle.None;
            Topmost = true;
            ShowInTaskbar = false;

            ParentWindow = parentWindow;
            ParentWindow.LocationChanged += ParentWindow_LocationChanged;
            ParentWindow.SizeChanged += ParentWindow_SizeChanged;
            ParentWindow.Closing += ParentWindow_Closing;
            ParentWindow.StateChanged += ParentWindow_StateChanged;

            BusyProgress.Value = 0;
            BusyProgress.Visibility = Visibility.Collapsed;
            BusyDots.Visibility = Visibility.Visible;

            BusyPanel.Width = width;

            // Has no effect until the parent is loaded; the LocationChanged and SizeChanged
            // handlers copy its bounds again later.
            CenterWindow();
        }

        private void ParentWindow_StateChanged(object? sender, EventArgs e)
        {
            // WindowState is a plain enum, so this is null only once OnClosed has cleared
            // ParentWindow.
            if (ParentWindow?.WindowState != null)
            {
                WindowState = ParentWindow.WindowState;
            }
        }

        public void Show(bool visible, string message)
        {
            // Queued at Background priority, so the update waits for input and rendering work
            // already pending on the dispatcher.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (ParentWindow != null)
                    {
                        CenterWindow();

                        BusyMessage.Text = message;
                        BusyProgress.Visibility = Visibility.Collapsed;
                        BusyDots.Visibility = Visibility.Visible;

                        BusyProgress.Value = 0;
                        // Passing false does not hide the window: it stays Visible but fully
                        // transparent, with hit testing off so clicks go past it.
                        Opacity = visible ? 0.95 : 0;
                        IsHitTestVisible = visible;
                        Visibility = Visibility.Visible;
                    }
                }
                catch (Exception e)
                {
                    Logger.w($"BusyWindow Failed to update UI. Reason: {e}");
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Switches from dots to the bar and sets its value directly, so it has to be called on the
        /// UI thread.
        /// </summary>
        public void UpdateProgress(double percent)
        {
            BusyProgress.Visibility = Visibility.Visible;
            BusyDots.Visibility = Visibility.Collapsed;
            BusyProgress.Value = percent;
        }

        /// <summary>
        /// Copies the parent's position and size, so the overlay covers the parent exactly; no
        /// centering arithmetic is done.
        /// </summary>
        private void CenterWindow()
        {
            if (ParentWindow?.IsLoaded == true)
            {
                Left = ParentWindow.Left;
                Top = ParentWindow.Top;
                Width = ParentWindow.Width;
                Height = ParentWindow.Height;
            }
        }

        private void ParentWindow_LocationChanged(object? sender, EventArgs e)
        {
            CenterWindow();
        }

        private void ParentWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CenterWindow();
        }

        private void ParentWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Closing the parent also closes the overlay, which in turn runs OnClosed.
            Close();
        }

        /// <summary>
        /// Unsubscribing stops the parent's events from calling this closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (ParentWindow != null)
            {
                ParentWindow.LocationChanged -= ParentWindow_LocationChanged;
                ParentWindow.SizeChanged -= ParentWindow_SizeChanged;
                ParentWindow.Closing -= ParentWindow_Closing;
                ParentWindow.StateChanged -= ParentWindow_StateChanged;
                ParentWindow = null;
            }

            base.OnClosed(e);
        }
    }
}
