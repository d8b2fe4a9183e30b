/*
 * Presents an available update described by an Appcast, with localised labels and the release
 * notes shown in an embedded WebView2 browser. On the first successful activation it builds the
 * browser in a per-window user data folder and navigates to the release notes link, keeping a busy
 * overlay up until navigation completes or no navigation can start. The skip, remind and install
 * buttons set the SkipUpdate and InstallUpdate flags and close the window. Closing disposes the
 * browser and calls the listener given to ShowWindow. After close, the data folder is deleted and
 * the shared window count is lowered. Any load error is logged, shown as a generic alert and
 * closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.ComponentModel;
using System.Windows;

using EllaVia;

using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Utils;
using System.Windows.Interop;
using System.Collections.Generic;
using Galsatec.Managers.i18n;
using Galsatec.Settings;

namespace Galsatec.UI.Update
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Names the per-window browser data subfolders and serves as the log prefix.
        /// </summary>
        private const string UpdateWebDataFolderName = "UpdateWindow";

        private BusyWindow? _BusyWindow            = null;
        private string?     _UserDataFolder        = null;
        
        private readonly OnceFlag _setupWebPage = new();

        /// <summary>
        /// Shared by every instance: it is set from the end index the folder lookup reports,
        /// lowered in the deletion callback, and passed to the stale-data cleanup.
        /// </summary>
        private static int NumberOfWindows { get; set; }

        /// <summary>
        /// Passes the current window count so WebUtils can remove leftover subfolders with this
        /// name; WebUtils decides which ones count as stale.
        /// </summary>
        public static void DeleteStaleUserData()
        {
            WebUtils.DeleteStaleUserDataSubfoldersWithName(UpdateWebDataFolderName, NumberOfWindows);
        }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Created lazily on first access, with this window as owner.
        /// </summary>
        private BusyWindow BusyWindow => _BusyWindow ??= new BusyWindow(this, 400);

        private string UserDataFolder
        {
            get
            {
                if (_UserDataFolder == null)
                {
                    // Resolved once per window: the callback stores the path and writes the end
                    // index back into NumberOfWindows, and later reads return the cached path.
                    WebUtils.PathForUserDataSubfolderWithName(UpdateWebDataFolderName, NumberOfWindows, (path, endIndex) =>
                    {
                        NumberOfWindows = endIndex;
                        _UserDataFolder = path;
                    });
                }
                return _UserDataFolder;
            }
        }

        public UpdateWindow(Appcast appcast)
        {
            InitializeComponent();
            // Appcast must be assigned before LocaliseUI, which reads the update version from it
            // for the description label.
            Appcast = appcast;

            LocaliseUI();
            Closing += Window_Closing;
            Closed  += Window_Closed;
        }

        private Microsoft.Web.WebView2.Wpf.WebView2? WebView { get; set; }

        public bool SkipUpdate { get; private set; }

        public bool InstallUpdate { get; private set; }

        public Appcast Appcast { get; private set; }

        public bool Cancelled { get; set; }

        private Action? WindowClosedListener;

        public void ShowWindow(Action windowClosedListener)
        {
            // The listener runs from Window_Closing, so the caller is told about closing before
            // Closed fires and the data folder is removed.
            WindowClosedListener = windowClosedListener;
            Show();
        }

#region Window
    protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // TrySet lets the setup run on only one activation; every later activation, for
            // example after a focus change, skips browser creation and navigation.
            if (_setupWebPage.TrySet())

            {
                Logger.d1($"{UpdateWebDataFolderName}: Starting up browser...");
                // The overlay is hidden by NavigationCompleted, or by the branches below when no
                // navigation will start.
                BusyWindow.Show(true, Strings.PLEASE_WAIT);

                // When creation fails, InitBrowser has already shown the error and requested
                // closing, so only Cancelled is set here.
                if (!InitBrowser() || WebView == null)
                {
                    Cancelled = true;
                    return;
                }
                else
                {
                    var url = Appcast?.UpdateItem?.ReleaseNotesLink;
                    if (url != null)
                    {
                        // Navigate to release notes.
                        try
                        {
                            // Setting Source starts navigation. new Uri throws for a malformed
                            // link, and the catch then hides the overlay, which would otherwise
                            // wait for a navigation that never begins.
                            WebView.Source = new Uri(url);
                        }
                        catch (Exception ex)
                        {
                            Logger.e($"{UpdateWebDataFolderName}[Start] Invalid release notes link {url}. Reason:\n{ex}");
                            BusyWindow.Show(false, "");
                        }
                    }
                    else
                    {
                        BusyWindow.Show(false, "");
                    }
                }
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Marks the window closed, releases the browser and notifies the ShowWindow listener;
            // closing is never cancelled here.
            Utils.ThreadUtils.RunActionOnUIThread(delegate
            {
                IsClosed = true;
                WebView?.Dispose();
                WindowClosedListener?.Invoke();
            });
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Delete the user data folder when the window is closed..
            // We don't need it anymore.
            DriveUtils.DeleteDirectory(UserDataFolder, true, TimeSpan.FromSeconds(10), delegate
            {
                // The count is lowered inside the callback DeleteDirectory invokes, which happens
                // after the removal attempt with its ten-second limit.
                NumberOfWindows--;
            });
        }
        
        private void ShowError(string errorMessage)
        {
            // The reason goes only to the log; the user sees the generic error text, and closing
            // then triggers the Closing and Closed cleanup.
            Logger.e($"{UpdateWebDataFolderName}: Failed to load release notes: " + errorMessage);
            UIUtils.Alert(this, Strings.ERROR_GENERIC ?? "", MessageBoxButton.OK, MessageBoxImage.Error, HorizontalAlignment.Center);
            CloseWindow();
        }

        private void ButtonSkip_Click(object sender, RoutedEventArgs e)
        {
            SkipUpdate = true;
            CloseWindow();
        }
        
        private void ButtonRemind_Click(object sender, RoutedEventArgs e)
        {
            // Closes with both SkipUpdate and InstallUpdate left false, which marks this choice
            // apart from skip and install.
            CloseWindow();
        }
        
        private void ButtonInstall_Click(object sender, RoutedEventArgs e)
        {
            InstallUpdate = true;
            CloseWindow();
        }

        // WebPage
        private void WebView_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Hands setup to WebUtils with an error callback that shows the failure and closes the
            // window; no web message handler is passed, unlike in CustomFieldsWindow.
            WebUtils.InitWebView2Core(WebView, e, "Update", delegate(string msg)
            {
                ShowError(msg);
            }, WebView_ServerCertificateErrorDetected, null);
        }

        private void WebView_ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
        {
            WebUtils.HandleServerCertificateError(e, "Update", delegate(string errorStatus)
            {
                ShowError("Certificate Error. Reason: " + errorStatus);
            }, null);
        }
        
        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
        }
        
        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The overlay and the alert are UI elements, so this work runs through the UI-thread
            // helper.
            ThreadUtils.RunActionOnUIThread(delegate
            {
                BusyWindow.Show(false, "");
                // A failed navigation, such as an unreachable release-notes host, shows the error
                // and closes the window.
                if (!e.IsSuccess)
                {
                    ShowError(WebUtils.NavigationFailureReason(e));
                }
            });
        }

        /// <summary>
        /// Returns true without rebuilding when the browser already exists. Otherwise it passes
        /// NewWebView2 the per-window data folder, a callback that places the control in
        /// ReleaseNotesParent, and the three event handlers.
        /// </summary>
        private bool InitBrowser()
        {
            if (WebView != null)
            {
                return true;
            }

            WebView = WebUtils.NewWebView2(UserDataFolder, delegate(WebView2 wv)
                        {
                            ReleaseNotesParent.Child = wv;
                        },
                        WebView_CoreWebView2InitializationCompleted,
                        WebView_NavigationStarting,
                        WebView_NavigationCompleted);
            
            if (WebView == null)
            {
                ShowError("Failed to initialise the browser");
                return false;
            }
            else
            {
                return true;
            }
        }
        
        // MARK: Utils
        
        private void CloseWindow()
        {
            // Routed through the UI-thread helper so button handlers and the error paths from
            // WebView2 events can all call it.
            ThreadUtils.RunActionOnUIThread(Close);
        }

        private void LocaliseUI()
        {
            LabelTitle.Content  = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_UPDATE_TITLE, "product", "Galsatec for Windows");
            
            // Example: with update version 2.0 and app version 1.5, the description template gets
            // updateversion=2.0 and version=1.5; a missing update item gives an empty
            // updateversion.
            var dict = new Dictionary<string, string>() 
            {
                ["product"]       = "Galsatec for Windows",
                ["updateversion"] = Appcast?.UpdateItem?.Version ?? string.Empty,
                ["version"]       = Configuration.GetAppVersion()
            };
            
            LabelDetail.Content = LocaliseManager.LocaliseUsingDictionary(Strings.MESSAGE_UPDATE_DESCRIPTION, dict);
            LabelReleaseNotes.Content = Strings.RELEASE_NOTES + ":";
            ButtonInstall.Content     = Strings.INSTALL_UPDATE;
            ButtonSkip.Content        = Strings.SKIP_THIS_VERSION;
            ButtonRemind.Content      = Strings.REMIND_ME_LATER;
        }
        #endregion Window
    }
}
