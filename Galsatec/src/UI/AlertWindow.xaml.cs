/*
 * Shows a modal message dialog in place of the standard message box, with its own icon, text and
 * button layout. Each static Show method builds an alert, hides the buttons it does not use, and
 * sets the button grid's column count to the number left visible. It then dims the owner, blocks
 * in ShowDialog, restores the owner and returns the result field. The button handlers write that
 * field just before closing, so closing by any other means returns the value it started with.
 * DimGrid and DialogOriginalContent carry state between the DimWindow and UnDimWindow calls made
 * around each dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SharpVectors.Converters;
using Galsatec.Logging;
using Galsatec.Utils;
using Galsatec.Managers.i18n;
using Galsatec.Properties;

namespace Galsatec.UI
{
    public partial class AlertWindow : Window
    {
        Window DialogOwner;
        /// <summary>
        /// Together with DimGrid, passed by reference to UIUtils.DimWindow and then to UnDimWindow
        /// on the same alert, so whatever the first call stores here is there for the second.
        /// </summary>
        UIElement DialogOriginalContent;
        Grid DimGrid;

        /// <summary>
        /// Returned when the window closes without any button handler running; ShowYNC replaces
        /// this starting value with its defaultResult.
        /// </summary>
        MessageBoxResult result = MessageBoxResult.Cancel;

        public delegate void SuppressCheckboxCallback(bool isChecked);

        /// <summary>
        /// horizontalAlignment sets the message text's alignment; Show overrides it afterwards with
        /// its align argument.
        /// </summary>
        public AlertWindow(Window owner, HorizontalAlignment horizontalAlignment)
        {
            this.DialogOwner = owner;
            if (owner != null)
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Owner is set only for a visible window because WPF throws if Owner is given a
                // window that has not been shown yet.
                if (owner.IsVisible)
                {
                    this.DialogOwner = owner;
                    this.Owner = owner;
                }
            }
            // Named elements such as AlertText exist only after InitializeComponent, so the
            // alignment can only be applied after it.
            this.InitializeComponent();
            this.AlertText.HorizontalContentAlignment = horizontalAlignment;
        }

        // Close Event Handlers
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // The result must be stored before Close, because the static Show methods read it as
            // soon as ShowDialog returns.
            this.result = MessageBoxResult.OK;
            this.Close();
        }
        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            this.result = MessageBoxResult.Yes;
            this.Close();
        }
        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            this.result = MessageBoxResult.No;
            this.Close();

        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.result = MessageBoxResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Two-button dialog with caller-chosen labels and styles; it returns Yes, No, or Cancel
        /// when the window is closed without a button.
        /// </summary>
        public static MessageBoxResult ShowYN(
            Window? owner,
            string message,
            MessageBoxImage icon,
            string yesText,
            string noText,
            Style? yesStyle,
            Style? noStyle)
        {
            Logger.d1($"Alert.ShowYN({message})");
            // The nested initializer sets Text on the AlertText built by the constructor rather
            // than replacing the element, and it runs after the constructor.
            AlertWindow alert = new(owner, HorizontalAlignment.Center)
            {
                AlertText =
                {
                    Text = message
                }
            };

            setIcon(alert, icon);

            alert.SuppressCheckbox.Visibility = Visibility.Collapsed;
            // With OK and Cancel collapsed, two columns leave exactly Yes and No in the grid.
            alert.ButtonOK.Visibility = Visibility.Collapsed;
            alert.ButtonCancel.Visibility = Visibility.Collapsed;
            alert.GridButtons.Columns = 2;

            alert.ButtonYes.Content = yesText;
            alert.ButtonYes.Style = yesStyle;

            alert.ButtonNo.Content = noText;
            alert.ButtonNo.Style = noStyle;

            // Adorn the Window
            UIUtils.DimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            // Custom alerts are shown with ShowDialog because you probably want to handle the response
            alert.ShowDialog();

            // Runs only after ShowDialog has returned, that is, once the alert has closed.
            UIUtils.UnDimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);
            return alert.result;
        }

        /// <summary>
        /// Same as the overload above, but also sets the window title.
        /// </summary>
        public static MessageBoxResult ShowYN(
            Window? owner,
            string title,
            string message,
            MessageBoxImage icon,
            string yesText,
            string noText,
            Style? yesStyle,
            Style? noStyle)
        {
            Logger.d1($"Alert.ShowYN({message})");
            AlertWindow alert = new(owner, HorizontalAlignment.Center)
            {
                Title = title,
                AlertText =
                {
                    Text = message
                }
            };

            setIcon(alert, icon);

            alert.SuppressCheckbox.Visibility = Visibility.Collapsed;
            alert.ButtonOK.Visibility = Visibility.Collapsed;
            alert.ButtonCancel.Visibility = Visibility.Collapsed;
            alert.GridButtons.Columns = 2;

            alert.ButtonYes.Content = yesText;
            alert.ButtonYes.Style = yesStyle;

            alert.ButtonNo.Content = noText;
            alert.ButtonNo.Style = noStyle;

            // Adorn the Window
            UIUtils.DimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            // Custom alerts are shown with ShowDialog because you probably want to handle the response
            alert.ShowDialog();

            UIUtils.UnDimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);
            return alert.result;
        }

        /// <summary>
        /// Three-button dialog; defaultResult is what is returned when the window is closed without
        /// a button, for example Yes if the caller passes Yes.
        /// </summary>
        public static MessageBoxResult ShowYNC(
            Window? owner,
            string? title,
            string message,
            MessageBoxImage icon,
            string yesText,
            string noText,
            string cancelText,
            Style? yesStyle,
            Style? noStyle,
            Style? cancelStyle,
            MessageBoxResult defaultResult = MessageBoxResult.Cancel)
        {
            if (title != null)
            {
                Logger.d1($"Alert.AlertYNC({title}, {message})");
            }
            else
            {
                Logger.d1($"Alert.AlertYNC({message})");
            }

            AlertWindow alert = new(owner, HorizontalAlignment.Center)
            {
                AlertText =
                {
                    Text = message
                },
                result = defaultResult
            };
            // A null title leaves the title the window already has from its markup.
            if (title != null)
            {
                alert.Title = title;
            }

            setIcon(alert, icon);
            alert.SuppressCheckbox.Visibility = Visibility.Collapsed;

            alert.GridButtons.Columns = 3; // Custom is always three buttons
            // Only OK is hidden, so Yes, No and Cancel fill the three columns.
            alert.ButtonOK.Visibility = Visibility.Collapsed;

            alert.ButtonYes.Content = yesText;
            alert.ButtonYes.Style = yesStyle;

            alert.ButtonNo.Content = noText;
            alert.ButtonNo.Style = noStyle;

            alert.ButtonCancel.Content = cancelText;
            alert.ButtonCancel.Style = cancelStyle;

            // Adorn the Window
            UIUtils.DimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            // Custom alerts are shown with ShowDialog because you probably want to handle the response
            alert.ShowDialog();

            UIUtils.UnDimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);
            return alert.result;
        }

        public static MessageBoxResult ShowYNC(
            Window? owner,
            string message,
            MessageBoxImage icon,
            string yesText,
            string noText,
            string cancelText,
            Style? yesStyle,
            Style? noStyle,
            Style? cancelStyle)
        {
            // Passes no title and leaves defaultResult at Cancel.
            return ShowYNC(owner, null, message, icon, yesText, noText, cancelText, yesStyle, noStyle, cancelStyle);
        }

        /// <summary>
        /// Maps a standard MessageBoxButton value onto the alert's four buttons and returns the
        /// clicked result.
        /// </summary>
        public static MessageBoxResult Show(
            Window? owner,
            string? title,
            string message,
            MessageBoxButton button,
            MessageBoxImage icon,
            HorizontalAlignment align = HorizontalAlignment.Center)
        {
            if (title != null)
            {
                Logger.d1($"Alert.Show({title}, {message})");
            }
            else
            {
                Logger.d1($"Alert.Show({message})");
            }

            AlertWindow alert = new(owner, HorizontalAlignment.Center)
            {
                AlertText =
                {
                    Text = message
                }
            };
            if (title != null)
            {
                alert.Title = title;
            }

            // Overrides the Center alignment given to the constructor, so align decides the text
            // layout.
            alert.AlertText.HorizontalContentAlignment = align;

            alert.SuppressCheckbox.Visibility = Visibility.Collapsed;

            setIcon(alert, icon);

            switch (button)
            {
                case MessageBoxButton.OKCancel:
                    alert.GridButtons.Columns = 2;
                    alert.ButtonYes.Visibility = Visibility.Collapsed;
                    alert.ButtonNo.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNo:
                    alert.GridButtons.Columns = 2;
                    alert.ButtonOK.Visibility = Visibility.Collapsed;
                    alert.ButtonCancel.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNoCancel:
                    alert.GridButtons.Columns = 3;
                    alert.ButtonOK.Visibility = Visibility.Collapsed;
                    break;
                // Covers MessageBoxButton.OK and any other value not listed: only OK remains, in a
                // single column.
                default:
                    alert.GridButtons.Columns = 1;
                    alert.ButtonYes.Visibility = Visibility.Collapsed;
                    alert.ButtonNo.Visibility = Visibility.Collapsed;
                    alert.ButtonCancel.Visibility = Visibility.Collapsed;
                    break;
            }

            UIUtils.DimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            alert.ShowDialog();

            UIUtils.UnDimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);
            return alert.result;
        }

        /// <summary>
        /// OK-only dialog with a checkbox below the message; callback is told the checkbox state,
        /// but only when OK is clicked.
        /// </summary>
        public static MessageBoxResult ShowWithSuppressCheckbox(
            Window? owner,
            string message,
            string suppressMessage,
            MessageBoxImage icon,
            SuppressCheckboxCallback? callback)
        {
            Logger.d1($"Alert.ShowWithSuppressCheckbox({message})");
            AlertWindow alert = new(owner, HorizontalAlignment.Center)
            {
                AlertText =
                {
                    Text = message
                }
            };
            alert.SuppressCheckbox.Visibility = Visibility.Visible;

            setIcon(alert, icon);
            alert.GridButtons.Columns = 1;
            alert.ButtonYes.Visibility = Visibility.Collapsed;
            alert.ButtonNo.Visibility = Visibility.Collapsed;
            alert.ButtonCancel.Visibility = Visibility.Collapsed;

            alert.SuppressTextBlock.Text = suppressMessage;

            UIUtils.DimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            alert.ShowDialog();

            UIUtils.UnDimWindow(owner, ref alert.DimGrid, ref alert.DialogOriginalContent);

            // Closing the window without OK skips the callback entirely, so a tick made before
            // closing is not reported.
            if (alert.result == MessageBoxResult.OK)
            {
                bool? isChecked = alert.SuppressCheckbox.IsChecked;
                if (callback != null)
                {
                    // IsChecked is a nullable bool, so an unset state is reported as false: null
                    // gives false, true gives true.
                    callback(isChecked.HasValue && isChecked.Value);
                }
            }

            return alert.result;
        }

        /// <summary>
        /// Chooses the icon by value. Stop and Hand share Error's value, Exclamation shares
        /// Warning's and Asterisk shares Information's, so they take those cases too.
        /// </summary>
        private static void setIcon(AlertWindow dialog, MessageBoxImage icon)
        {
            // Pack URIs are resolved relative to this dialog's base URI so the component path
            // points into the Galsatec assembly.
            var baseUri = BaseUriHelper.GetBaseUri(dialog);

            switch (icon)
            {
                case MessageBoxImage.Error:
                    // Source is given the Uri itself, so the control loads the SVG file directly.
                    dialog.AlertImage.Source = new Uri(baseUri, "/Galsatec;component/Resources/WindowsStatusIcons/StatusInvalid.svg");
                    break;
                case MessageBoxImage.Warning:
                    dialog.AlertImage.Source = new Uri(baseUri, "/Galsatec;component/Resources/WindowsStatusIcons/StatusWarning.svg");
                    break;
                case MessageBoxImage.Question:
                    dialog.AlertImage.Source = new Uri(baseUri, "/Galsatec;component/Resources/WindowsStatusIcons/StatusHelp.svg");
                    break;
                case MessageBoxImage.Information:
                    dialog.AlertImage.Source = new Uri(baseUri, "/Galsatec;component/Resources/WindowsStatusIcons/StatusInformation.svg");
                    break;
                // For None and any unlisted value, the image is collapsed and the text is moved
                // into the first column of its Grid.
                default:
                    dialog.AlertImage.Visibility = Visibility.Collapsed;
                    dialog.AlertText.SetValue(Grid.ColumnProperty, 0);
                    break;
            }
        }
    }
}
