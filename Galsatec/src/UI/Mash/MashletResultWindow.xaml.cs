/*
 * Shows a mashlet result's HTML in a WebView2 window that sizes itself to the content. Once the
 * WebView loads, the message is wrapped in a page whose script measures the content and posts its
 * size back, and the window animates to clamped dimensions. Closing unhooks the handlers and sets
 * IsClosed, and sign-out closes the window.
 */
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Startup;
using Galsatec.Utils;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Galsatec.Logging;
using Galsatec.Properties;

namespace Galsatec.UI.Mash {
    /// <summary>
    /// The attributes map the lowercase keys posted by the page script, because System.Text.Json
    /// matches names case-sensitively by default.
    /// </summary>
    public class WebContentSize {
        [System.Text.Json.Serialization.JsonPropertyName("width")]
        public double Width { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("height")]
        public double Height { get; set; }
    }

    public partial class MashletResultWindow : Window {
        public bool IsClosed { get; private set; }

        private string MessageHtml;

        public MashletResultWindow(string title, string messageHtml) {
            InitializeComponent();

            Title = title;

            MessageHtml = messageHtml ?? string.Empty;

            LoginManager.SignedOutEvent += LoginManager_SignedOutEvent;
            Closing += Window_Closing;

            WebView.Loaded += WebView_Loaded;
            WebView.WebMessageReceived += WebView_WebMessageReceived;
        }

        public MashletResultWindow(MashletResult result, string name) 
            : this($"Galsatec - {result.Mashlet.ScriptDescription}: {name ?? string.Empty}", result.AlertMessageHtml) {
        }

        public void ShowWindow() {
            Show();
            UIUtils.BringWindowToFront(this, false);
        }

        #region Event Handlers
        private async void WebView_WebMessageReceived(object sender, 
                                                      Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e) {
            // Any parse or resize failure is only logged, and the window keeps its current size.
            await Dispatcher.InvokeAsync(() => {
                try {
                    // The page posts a string, so WebMessageAsJson arrives as a quoted JSON
                    // literal with escaped inner quotes. Trimming the outer quotes and unescaping
                    // yields plain JSON such as {"height":120,"width":300}.
                    var msg = Regex.Unescape(e.WebMessageAsJson.Trim('"'));
                    var size = JsonSerializer.Deserialize<WebContentSize>(msg);
                    if (size != null) {
                        ResizeWindow(size);
                    }
                }
                catch (Exception ex) {
                    Logger.e("Error resizing window from message: " + ex.Message);
                }
            });
        }

        private async void WebView_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            try {
                // Removes this handler first because Loaded can fire again when the control
                // re-enters the visual tree, which would navigate again and reset the content.
                WebView.Loaded -= WebView_Loaded;
                // The core must exist before NavigateToString can run; a failure here closes the
                // window and shows the generic error.
                await WebView.EnsureCoreWebView2Async();

                string html = HtmlForAlertMessage(MessageHtml);

                WebView.NavigateToString(html);
            }
            catch (Exception Ex) {
                ShowError("Failed to show result. Reason: " + Ex.Message,
                          close: true);
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e) {
            // Removes the handlers the constructor added, except the self-removing Loaded one, so
            // sign-out and web messages stop reaching a closed window.
            Closing -= Window_Closing;
            WebView.WebMessageReceived -= WebView_WebMessageReceived;
            LoginManager.SignedOutEvent -= LoginManager_SignedOutEvent;

            ThreadUtils.RunActionOnUIThread(() => {
                IsClosed = true;
            });
        }

        private void LoginManager_SignedOutEvent() {
            Logger.i("Mashlet[RESULT] Closing window - signed-out (" + Title + ")");
            ThreadUtils.RunActionOnUIThread(() => {
                Close();
            });
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e) {
            Close();
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// logMessage goes only to the log, and the user sees message or the generic error. When
        /// close is true, the window closes before the alert appears.
        /// </summary>
        private void ShowError(string logMessage, string? message = null, bool close = false) {
            Logger.e("Mashlet[RESULT] An Error occurred. Reason:\n" + logMessage);
            ThreadUtils.RunActionOnUIThread(() => {
                if (close) {
                    Close();
                }

                UIUtils.Alert(null, Title,
                    message ?? Strings.ERROR_GENERIC,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    HorizontalAlignment.Center);
            });
        }

        /// <summary>
        /// Pads the content size for margins, then clamps it. A width of 300 gives 340, raised to
        /// 400, and 1000 gives 1040, capped at 800. A height of 200 gives 290, and 700 gives 790,
        /// capped at 600. Height has no lower bound.
        /// </summary>
        private void ResizeWindow(WebContentSize size) {
            var width = Math.Max(400, Math.Min(800, size.Width + 40));
            var height = Math.Min(600, size.Height + 90);

            Logger.i($"Mashlet[RESULT] Resizing Window {width} x {height} ({size.Width} x {size.Height})");

            this.BeginAnimation(WidthProperty, new System.Windows.Media.Animation.DoubleAnimation {
                To = width,
                Duration = new Duration(TimeSpan.FromMilliseconds(100)),
            });

            this.BeginAnimation(HeightProperty, new System.Windows.Media.Animation.DoubleAnimation {
                To = height,
                Duration = new Duration(TimeSpan.FromMilliseconds(100))
            });
        }

        private string HtmlForAlertMessage(string alertMessage) {
            if(alertMessage == null) {
                ShowError("No alert message provided",
                          close: true);
                return string.Empty;
            }

            // Braces are doubled so the interpolated string emits literal CSS and script braces.
            // fit-content makes scrollWidth report the text's own width, and pre-wrap keeps its
            // line breaks.
            var html = $@"
<html>
<head>
    <meta charset='UTF-8'>
    <style>
        * {{
            margin: 0;
            padding: 0;
            box-sizing: border-box;
        }}

        html, body {{
            font-family: sans-serif;
            font-size: 14px;
            overflow: auto; 
        }}

        #content {{
            display: flex;
            align-items: flex-start;
            line-height: normal;
            white-space: pre-wrap;
            word-break: break-word;
            width: fit-content; 
            padding: 10px;
        }}
    </style>
    <script>
        window.onload = () => {{
            const content = document.getElementById('content');
            if (!content) return;

            const width = content.scrollWidth;
            const height = content.scrollHeight;
            window.chrome.webview.postMessage(JSON.stringify({{
                height: Math.ceil(height),
                width: Math.ceil(width)
            }}));
        }};
    </script>
</head>
<body>
    <div id=""content"">{alertMessage}</div>
</body>
</html>
";
            return html;
        }

        #endregion
    }
}
