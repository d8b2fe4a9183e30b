using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using BusyIndicator;
using Galsatec.Settings;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Utils;
using Galsatec.Properties;
using Galsatec.Net;
using Galsatec.Managers.Startup;
using Galsatec.Managers.ServiceLinking;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace Galsatec.UI.Services.ListServices
{
    /// <summary>
    /// Interaction logic for ListServices.xaml
    /// </summary>
    public partial class ListServicesWindow : IGalsatecLinkServiceManagerInterface {

        #region Open Window static

        /// <summary>
        /// Only one services list exists at a time; a second ShowWindow call reuses and raises the
        /// open instance instead of creating another.
        /// </summary>
        private static ListServicesWindow? Window { get; set; }
        public static void ShowWindow() {
            if (Window is null) {
                Logger.i("ListServicesUI[START]: Showing services");
                Window = new ListServicesWindow();
                Window.Closed += Window_Closed;
            }
            Window.Show();
            UIUtils.BringWindowToFront(Window, false);
        }
        /// <summary>
        /// Clearing the static reference lets the next ShowWindow build a fresh window, since a
        /// closed WPF window cannot be shown again.
        /// </summary>
        private static void Window_Closed(object? sender, EventArgs e) {
            if (Window is not null) {
                Window.Closed -= Window_Closed;
                Window = null;
            }
        }

        public bool IsClosed { get; private set; }

        #endregion

        /// <summary>
        /// Null means the list must be rebuilt from the current profile on the next read;
        /// RefreshTable resets it to force that.
        /// </summary>
        private ObservableCollection<ServiceItem>? _ItemsSource = null;
        private ObservableCollection<ServiceItem> ItemsSource {
            get {
                if (_ItemsSource is null) {
                    var items = new ObservableCollection<ServiceItem>();
                    // With no signed-in profile or no services the grid gets an empty collection
                    // rather than null.
                    var services = LoginManager.UserProfile?.Services?.ToArray();
                    if (services is not null) {
                        // Sorting a copied array leaves the profile's own collection order
                        // untouched; string.Compare is culture-sensitive, so order follows the
                        // current culture.
                        Array.Sort(services, (service1, service2) => string.Compare(service1.Title, service2.Title));
                        foreach (var service in services) {
                            // Services the user cannot link are left out of the grid entirely.
                            if (service.IsUserLinkable) {
                                items.Add(new ServiceItem(service));
                            }
                        }
                    }
                    _ItemsSource = items;
                }
                return _ItemsSource;
            }
        }

        public ListServicesWindow() {
            InitializeComponent();
            Title = "Galsatec - " + Strings.SERVICES;

            // I could not for the life me work out how to make this!!!! work nicely. Can't toggle a row in the grid
            //  without it being selected (and the toggle currently requires selection, so I can't use IsOn and
            //  react to cell updates due to that leading to an infloop of hell). So I gave up and have this horrid
            //  hunk of cruft that I wouldn't normally include, and which results in no row (ever) showing as selected,
            //  even for a single frame.
            ServicesDataGrid.SelectionChanged += (object obj, SelectionChangedEventArgs e) => {
                // Deferring to Render priority lets the toggle click finish first, so the
                // selection is cleared after the grid applies it and no row stays selected.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => {
                    ServicesDataGrid.UnselectAll();
                }));
            };

            // This window becomes the single delegate for link manager callbacks; Closing resets
            // it to null so callbacks stop reaching a closed window.
            GalsatecLinkServiceManager.Delegate = this;
            Closing += ListServicesWindow_Closing;

            // Kick-off a refresh
            ThreadUtils.RunActionInBackground(() => {
                // The refresh runs off the UI thread; the busy overlay and table update arrive
                // later through the delegate callbacks.
                GalsatecLinkServiceManager.RefreshServices();
            });

            LoginManager.SignedOutEvent += LoginManager_SignedOut;
        }

        /// <summary>
        /// Wired to both Checked and Unchecked, so this runs for every state change, including ones
        /// made by binding rather than the user.
        /// </summary>
        private void LinkServiceToggleSwitch_Toggled(object sender, RoutedEventArgs e) {

            // UI stuff can sometimes be invoked during initialisiation, so stop immediately from giving the wrong
            //  responses (e.g. off when it should be on).
            if (sender is not ToggleSwitch.HorizontalToggleSwitch toggleSwitch) {
                return;
            }
            var model = toggleSwitch.DataContext;
            if (model is not ServiceItem serviceItem) {
                return;
            }
            // The switch is bound one-way to IsLinked, so a matching value means the change came
            // from a table rebuild, not the user, and must not start a link or unlink.
            if (serviceItem.IsLinked == toggleSwitch.IsChecked) {
                return;
            }

            // This is slow so run it in the background
            ThreadUtils.RunActionInBackground(() => {
                // The decision uses the model's current state: a linked service is unlinked and an
                // unlinked one is linked, whatever the switch shows.
                if (serviceItem.IsLinked) {
                    ShowBusyWithTitle(serviceItem.Title, Strings.UNLINK_ACCOUNT);
                    GalsatecLinkServiceManager.UnlinkServiceForService(serviceItem.Service);
                } else {
                    ShowBusyWithTitle(serviceItem.Title, Strings.LINK_ACCOUNT);
                    GalsatecLinkServiceManager.LinkServiceForService(serviceItem.Service);
                }
            });
        }

        #region IGalsatecLinkServiceManagerInterface

        /// <summary>
        /// Delegate callbacks may arrive on any thread; ShowBusyWithTitle marshals to the UI thread
        /// itself.
        /// </summary>
        public void GalsatecLinkServiceManagerLinkingShare(GalsatecShare share) {
            ShowBusyWithTitle(share.Name, Strings.LINK_ACCOUNT);
        }

        public void GalsatecLinkServiceManagerRefreshingShare(GalsatecShare share) {
            var title = Strings.UPDATING + " " + Strings.MY_FILES;
            ShowBusyWithTitle(title, share.Name);
        }

        public void GalsatecLinkServiceManagerRefreshingServices() {
            ShowBusyWithTitle(Strings.UPDATING, Strings.SERVICES);
        }

        /// <summary>
        /// Rebuilding the table from the profile hides the busy overlay and brings every switch
        /// back in line with the real link state.
        /// </summary>
        public void GalsatecLinkServiceManagerRefreshedServices() {

            // We do this on refresh services complete, not on link / unlink succeeded, because the more correct
            //  version requires a deep interaction with the GalsatecShareManager, which this manager delibrately tries to
            //  be ignorant of. It seems like bad design from some prespective - because it requires the LinkService to
            //  know when a GalsatecShare is being refreshed, which would be known synchronously anyway. But it's a nice
            //  feedback angle - when a service is (un)linked, that could require shares to update, which could just as
            //  eaisly not happen and instead the Services window would mirror the updated state.
            RefreshTable();
        }
        public void GalsatecLinkServiceManagerCancelledOperation() {
            RefreshTable();
        }

        /// <summary>
        /// The table is rebuilt first so the switch flips back to the real state before the error
        /// alert appears.
        /// </summary>
        public void GalsatecLinkServiceManagerFailedToLink(Galsatec.Models.WelriNia service, GalsatecError error) {
            RefreshTable();

            // Let the user know
            ThreadUtils.RunActionOnUIThread(() => {
                var message = $"{Strings.LINK_ACCOUNT} - {service.Title}\n\n{Strings.ERROR_GENERIC}";
                UIUtils.Alert(this, message, icon: MessageBoxImage.Error);
            });
        }

        public void GalsatecLinkServiceManagerFailedToUnlink(Galsatec.Models.WelriNia service, GalsatecError error) {
            RefreshTable();

            // Let the user know
            ThreadUtils.RunActionOnUIThread(() => {
                var message = $"{Strings.UNLINK_ACCOUNT} - {service.Title}\n\n{Strings.ERROR_GENERIC}";
                UIUtils.Alert(this, message, icon: MessageBoxImage.Error);
            });
        }

        #endregion

        #region Event handlers

        private void LoginManager_SignedOut() {
            ThreadUtils.RunActionOnUIThread(() => {
                Logger.i("LinkServicesUI[CLOSE]: Signed-out");
                Close();
            });
        }

        /// <summary>
        /// Unhooking here keeps a signed-out event or manager callback from touching this window
        /// after it starts closing.
        /// </summary>
        private void ListServicesWindow_Closing(object? sender, CancelEventArgs e) {
            LoginManager.SignedOutEvent -= LoginManager_SignedOut;
            GalsatecLinkServiceManager.Delegate = null;
            IsClosed = true;
        }

        #endregion

        #region Busy helpers

        /// <summary>
        /// An empty or null title or message collapses its text line so no blank gap is left in the
        /// overlay.
        /// </summary>
        private void ShowBusyWithTitle(string title, string message) {
            ThreadUtils.RunActionOnUIThread(() => {
                var titleVisibility = (title?.Length ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;
                var messageVisibility = (message?.Length ?? 0) > 0 ? Visibility.Visible : Visibility.Collapsed;
                BusyTitle.Text = title;
                BusyTitle.Visibility = titleVisibility;
                BusyText.Text = message;
                BusyText.Visibility = messageVisibility;
                BusyOverlay.Visibility = Visibility.Visible;
            });
        }

        private void HideBusy() {
            ThreadUtils.RunActionOnUIThread(() => {
                BusyOverlay.Visibility = Visibility.Collapsed;
            });
        }

        #endregion

        #region DataTable - View

        /// <summary>
        /// Replacing ItemsSource rather than editing it is what updates the rows, because
        /// ServiceItem never raises PropertyChanged.
        /// </summary>
        private void RefreshTable() {
            ThreadUtils.RunActionOnUIThread(() => {
                _ItemsSource = null;
                ServicesDataGrid.ItemsSource = ItemsSource;
                HideBusy();
            });
        }

        #endregion
    }

    #region ServiceItem model

    /// <summary>
    /// Wraps a service for display; every value is read straight from the service, so a row only
    /// changes when the table is rebuilt.
    /// </summary>
    class ServiceItem : INotifyPropertyChanged {

        public ServiceItem(Galsatec.Models.WelriNia service) {
            Service = service;
        }

        // For some reason, you have to have this event. It seems to be optional otherwise. Anyway...it's here.
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Title => Service.Title;

        public bool IsLinked => Service.IsLinked;

        /// <summary>
        /// A linked service shows its account email, falling back to display name and then a
        /// generic online label; unlinked shows offline.
        /// </summary>
        public string LinkStatus => Service.IsLinked
                                    ? (!string.IsNullOrWhiteSpace(Service.AccountEmailAddress)
                                        ? Service.AccountEmailAddress
                                        : (!string.IsNullOrWhiteSpace(Service.AccountDisplayName)
                                            ? Service.AccountDisplayName
                                            : Strings.ONLINE))
                                    : Strings.OFFLINE;

        private BitmapSource? _Icon = null;
        /// <summary>
        /// The icon is loaded once per item and cached; a missing name or image gives an empty
        /// bitmap so the binding never gets null.
        /// </summary>
        public BitmapSource Icon => _Icon ??= (!string.IsNullOrWhiteSpace(Service.IconName)
            ? (ImageUtils.ImageNamed(Service.IconName + ".png") ?? new BitmapImage())
            : new BitmapImage());

        public Galsatec.Models.WelriNia Service { get; private set; }

        // We could/should really clone a reusable TextBlock rather than have two static properties for checked and
        //  unchaked. However, sharing a single TextBlock causes a WPF exception when the focus state changes. Since it
        //  apparently isn't caused for the other styles, I'm suspecting some non-clonable internal state in the
        //  TextBlock. Whatever the cause, this is less hassle, especially when doing multple clones, forcing a strong
        //  dependency on the cloning implementation.
        public static TextBlock CheckedContent => new() {
            Style = SystemSettings.Styles.FontAwesomeSwitch,
            Foreground = SystemSettings.Brushes.WhiteBrush,
            Text = FontAwesomeIcons.CheckCircle
        };
        /// <summary>
        /// Each read builds a new TextBlock, so every switch gets its own instance rather than a
        /// shared one.
        /// </summary>
        public static TextBlock UncheckedContent => new() {
            Style = SystemSettings.Styles.FontAwesomeSwitch,
            Foreground = SystemSettings.Brushes.GrayBrush,
            Text = FontAwesomeIcons.Circle
        };

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    #endregion
}
