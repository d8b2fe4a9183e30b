using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Net;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.UI.SignIn;
using QRCoder;

namespace Galsatec.Utils;

/// <summary>
/// Dialogs and window helpers. The dialogs run on the UI thread whichever thread calls them, and
/// return once the user has answered.
/// </summary>
public static class UIUtils
{
    public static MessageBoxResult Alert(Window owner, string message, MessageBoxButton options = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, HorizontalAlignment align = HorizontalAlignment.Center)
    {
        return Alert(owner, null, message, options, icon, align);
    }

    public static MessageBoxResult Alert(Window owner, string title, string message, MessageBoxButton options = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, HorizontalAlignment align = HorizontalAlignment.Center)
    {
        return OnUIThread(() => AlertWindow.Show(owner, title, message, options, icon, align));
    }

    /// <summary>
    /// An alert with no owner window and an OK button.
    /// </summary>
    public static MessageBoxResult Alert(string message, MessageBoxImage icon)
    {
        return Alert(null, null, message, MessageBoxButton.OK, icon);
    }

    /// <summary>
    /// A question with the plain Yes and No buttons.
    /// </summary>
    public static MessageBoxResult AlertYN(Window owner, string message)
    {
        return AlertYN(owner, message, MessageBoxImage.Question, Strings.YES, Strings.NO,
            SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonDefault);
    }

    public static MessageBoxResult AlertYN(Window owner, string message, MessageBoxImage icon, string yesText, string noText,
        Style yesStyle, Style noStyle)
    {
        return OnUIThread(() => AlertWindow.ShowYN(owner, message, icon, yesText, noText, yesStyle, noStyle));
    }

    public static MessageBoxResult AlertYN(Window owner, string title, string message, MessageBoxImage icon, string yesText,
        string noText, Style yesStyle, Style noStyle)
    {
        return OnUIThread(() => AlertWindow.ShowYN(owner, title, message, icon, yesText, noText, yesStyle, noStyle));
    }

    public static MessageBoxResult AlertYNC(Window owner, string title, string message, MessageBoxImage icon, string yesText,
        string noText, string cancelText, Style yesStyle, Style noStyle, Style cancelStyle,
        MessageBoxResult defaultResult = MessageBoxResult.Cancel)
    {
        return OnUIThread(() => AlertWindow.ShowYNC(owner, title, message, icon, yesText, noText, cancelText,
            yesStyle, noStyle, cancelStyle, defaultResult));
    }

    public static MessageBoxResult AlertYNC(Window owner, string message, MessageBoxImage icon, string yesText, string noText,
        string cancelText, Style yesStyle, Style noStyle, Style cancelStyle)
    {
        return OnUIThread(() => AlertWindow.ShowYNC(owner, message, icon, yesText, noText, cancelText,
            yesStyle, noStyle, cancelStyle));
    }

    public static MessageBoxResult AlertWithSuppressCheckbox(Window owner, string message, string suppressMessage,
        MessageBoxImage icon, AlertWindow.SuppressCheckboxCallback callback)
    {
        return OnUIThread(() => AlertWindow.ShowWithSuppressCheckbox(owner, message, suppressMessage, icon, callback));
    }

    /// <summary>
    /// As above, with the standard "don't show again" text by the box.
    /// </summary>
    public static MessageBoxResult AlertWithSuppressCheckbox(Window owner, string message, MessageBoxImage icon,
        AlertWindow.SuppressCheckboxCallback callback)
    {
        return AlertWithSuppressCheckbox(owner, message, Strings.SUPPRESS_MESSAGE, icon, callback);
    }

    public static void ErrorMessage(string message)
    {
        Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public static void WarningMessage(string message)
    {
        Alert(null, message, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The user's text for a failed request, by the exception it was mapped to; anything not
    /// listed gives the generic error text.
    /// </summary>
    public static string MapErrorToMessage(GalsatecError error)
    {
        return error?.Exception switch
        {
            GalsatecInvalidCredentialsException => Strings.ERROR_LOGIN_FAILED_CREDENTIALS,
            GalsatecPasswordIncorrectException => Strings.ERROR_PASSWORD_INCORRECT,
            GalsatecPasswordPolicyException => Strings.ERROR_PASSWORD_COMPLEXITY,
            GalsatecPasswordBreachException => Strings.ERROR_PASSWORD_PWNED,
            GalsatecPasswordChangeDisabledException => Strings.PASSWORD_MANAGEMENT_DISABLED,
            GalsatecAccountLockedException => Strings.ACCOUNT_LOCKED,
            GalsatecRevokedException => Strings.ERROR_DEVICE_ACCESS_REVOKED,
            GalsatecMaxDevicesException => Strings.ERROR_LOGIN_MAX_DEVICES,
            GalsatecMaxUsersException => Strings.ERROR_LOGIN_MAX_USERS,
            GalsatecInvalidLicenseException => Strings.ERROR_LICENSE_INVALID_OR_EXPIRED,
            GalsatecPlatformVersionException => Strings.ERROR_PLATFORM_VERSION,
            GalsatecPlatformDeniedException => Strings.ERROR_CLIENT_ACCESS_DISABLED,
            GalsatecTimeoutException => Strings.ERROR_LOGIN_FAILED_TIMED_OUT,
            GalsatecUnknownHostException => Strings.ERROR_LOGIN_FAILED_NOT_FOUND,
            GalsatecOfflineException => Strings.ERROR_NO_CONNECTION,
            _ => Strings.ERROR_GENERIC
        };
    }

    /// <summary>
    /// Opens the address in the default browser; a failure is shown to the user.
    /// </summary>
    public static void OpenBrowser(Window owner, string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Logger.w("UIUtils: Failed to open browser. Reason: " + e.Message);
            Alert(owner, Strings.ERROR_GENERIC + "\n\n" + e.Message, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows, restores and activates the window above all others. With topmost false it goes back
    /// to being an ordinary window once it is in front.
    /// </summary>
    public static void BringWindowToFront(Window window, bool topmost = true)
    {
        if (window == null)
        {
            return;
        }

        ThreadUtils.RunActionOnUIThread(() =>
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Topmost = true;
            window.Activate();
            window.Topmost = topmost;
            window.Focus();
        });
    }

    /// <summary>
    /// Lays a dark veil over the window's content while a child dialog is open. The content is
    /// moved into dimGrid under the veil and kept in originalContent for UnDimWindow. A null
    /// owner, or one already dimmed through these references, is left alone.
    /// </summary>
    public static void DimWindow(Window owner, ref Grid dimGrid, ref UIElement originalContent)
    {
        if (owner == null || dimGrid != null || owner.Content is not UIElement content)
        {
            return;
        }

        originalContent = content;
        owner.Content = null;

        dimGrid = new Grid();
        dimGrid.Children.Add(content);
        dimGrid.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) });
        owner.Content = dimGrid;
    }

    /// <summary>
    /// Puts back the content DimWindow moved, and clears both references.
    /// </summary>
    public static void UnDimWindow(Window owner, ref Grid dimGrid, ref UIElement originalContent)
    {
        if (owner == null || dimGrid == null)
        {
            return;
        }

        dimGrid.Children.Clear();
        owner.Content = originalContent;
        dimGrid = null;
        originalContent = null;
    }

    /// <summary>
    /// Puts the text on the clipboard. With showConfirmation, the message is shown once copied;
    /// a failure (the clipboard busy in another program) is always shown.
    /// </summary>
    public static void CopyToClipboard(Window owner, string text, bool showConfirmation = false, string confirmationMessage = null)
    {
        try
        {
            ThreadUtils.RunActionOnUIThread(() => Clipboard.SetText(text ?? string.Empty));
        }
        catch (Exception e)
        {
            Logger.w("UIUtils: Failed to copy to clipboard. Reason: " + e.Message);
            Alert(owner, Strings.ERROR_COPY_TO_CLIPBOARD, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (showConfirmation)
        {
            Alert(owner, confirmationMessage ?? Strings.COPIED_TO_CLIPBOARD, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Enables or disables a text or password box; a disabled box cannot be typed in or tabbed to.
    /// </summary>
    public static void TextBoxEnable(Control textBox, bool enabled)
    {
        textBox.IsEnabled = enabled;
        textBox.IsTabStop = enabled;
    }

    /// <summary>
    /// The wait cursor over all of the application's windows, or back to normal.
    /// </summary>
    public static void ShowBusyCursor(bool busy)
    {
        ThreadUtils.RunActionOnUIThread(() => Mouse.OverrideCursor = busy ? Cursors.Wait : null);
    }

    /// <summary>
    /// Shows the device approval message (markdown) and hands the answer to the callback on the
    /// calling thread: Yes for "try again", Cancel otherwise.
    /// </summary>
    public static void ShowDeviceApprovalWindow(string markdownMessage, Action<MessageBoxResult> callback)
    {
        MessageBoxResult result = OnUIThread(() => DeviceApprovalWindow.ShowDialog(markdownMessage));
        callback?.Invoke(result);
    }

    /// <summary>
    /// Draws the text as a QR code into the image, e.g. an authenticator app's setup address.
    /// </summary>
    public static void UpdateImageWithQRCode(string text, Image image)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(text ?? string.Empty, QRCodeGenerator.ECCLevel.Q);
        byte[] png = new PngByteQRCode(data).GetGraphic(20);

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();

        ThreadUtils.RunActionOnUIThread(() => image.Source = bitmap);
    }

    /// <summary>
    /// The icon Windows shows for the file, or null when it has none.
    /// </summary>
    public static ImageSource ImageSourceForFile(string path)
    {
        using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
        return icon == null ? null : ImageUtils.ImageSourceForIcon(icon);
    }

    private static T OnUIThread<T>(Func<T> func)
    {
        T result = default;
        ThreadUtils.RunActionOnUIThread(() => result = func());
        return result;
    }
}
