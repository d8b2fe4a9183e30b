using Galsatec.Logging;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Utils;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galsatec.UI.Mash
{
    /// <summary>
    /// Lists the mashlets that can run against a file. Running one asks for its inputs first (if
    /// it has any), shows its output as it streams in, then hands its result to MashletsManager.
    /// </summary>
    public partial class ChooseMashletWindow : Window
    {
        public bool IsClosed { get; private set; } = false;

        private GalsatecShare Share { get; }
        private GalsatecFile File { get; }
        /// <summary>
        /// Set while a mashlet runs; Close cancels the run through it.
        /// </summary>
        private GalsatecCancelToken? CancelToken { get; set; } = null;

        public ChooseMashletWindow(GalsatecShare share, GalsatecFile file)
        {
            InitializeComponent();
            Share = share;
            File = file;
            Title = "Galsatec - " + (file.Name ?? string.Empty);

            var mashlets = MashletsManager.MashletsForFile(file, share);
            ListBoxMashlets.ItemsSource = mashlets;
            TextBlockNoMashlets.Visibility = mashlets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            Closing += Window_Closing;
            LoginManager.SignedOutEvent += LoginManager_SignedOutEvent;
        }

        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        private void ListBoxMashlets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ButtonRun.IsEnabled = CancelToken == null && ListBoxMashlets.SelectedItem is Mashlet;
        }

        private void ButtonRun_Click(object sender, RoutedEventArgs e)
        {
            if (ListBoxMashlets.SelectedItem is not Mashlet mashlet)
            {
                return;
            }

            if (mashlet.Inputs.Count == 0)
            {
                Execute(mashlet, new List<MashletInput>());
                return;
            }

            var inputWindow = new MashletInputWindow(Share, File, mashlet);
            inputWindow.Closed += (s, args) =>
            {
                if (!inputWindow.IsCancelled && !IsClosed)
                {
                    Execute(mashlet, inputWindow.InputAnswers);
                }
            };
            inputWindow.ShowWindow();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // While a mashlet runs the button stops it; otherwise it closes the window.
            if (CancelToken != null)
            {
                CancelToken.Cancel();
                return;
            }
            Close();
        }

        private void Execute(Mashlet mashlet, List<MashletInput> inputAnswers)
        {
            Logger.i($"ChooseMashlet[RUN] Script #{mashlet.Script} for '{File.Name}'");
            var cancelToken = new GalsatecCancelToken();
            CancelToken = cancelToken;
            ButtonRun.IsEnabled = false;
            ListBoxMashlets.IsEnabled = false;
            ButtonCancel.Content = Strings.CANCEL;
            TextBoxOutput.Clear();
            TextBlockStatus.Text = Strings.RUNNING + "...";

            ThreadUtils.RunActionInBackground(async () =>
            {
                await MashletsManager.ExecuteMashlet(cancelToken, mashlet, inputAnswers, File, Share,
                    progressUpdate: (text, isStatus) =>
                    {
                        ThreadUtils.RunActionOnUIThread(() =>
                        {
                            if (isStatus)
                            {
                                TextBlockStatus.Text = text.Trim();
                            }
                            else
                            {
                                TextBoxOutput.AppendText(text + "\n");
                                TextBoxOutput.ScrollToEnd();
                            }
                        });
                        return Task.CompletedTask;
                    },
                    completion: (result) =>
                    {
                        if (result != null)
                        {
                            MashletsManager.ShowResult(result, File.Name);
                        }
                        return Task.CompletedTask;
                    });

                ThreadUtils.RunActionOnUIThread(() =>
                {
                    CancelToken = null;
                    ListBoxMashlets.IsEnabled = true;
                    ButtonRun.IsEnabled = ListBoxMashlets.SelectedItem is Mashlet;
                    ButtonCancel.Content = Strings.CLOSE;
                });
            });
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            Closing -= Window_Closing;
            LoginManager.SignedOutEvent -= LoginManager_SignedOutEvent;
            CancelToken?.Cancel();
            IsClosed = true;
        }

        private void LoginManager_SignedOutEvent()
        {
            Logger.i("ChooseMashlet[CLOSE] Signed-out (" + (File.Name ?? string.Empty) + ")");
            ThreadUtils.RunActionOnUIThread(() =>
            {
                Close();
            });
        }
    }
}
