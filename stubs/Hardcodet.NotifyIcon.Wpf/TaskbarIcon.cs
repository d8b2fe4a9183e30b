// Stand-in for the Hardcodet.NotifyIcon.Wpf package (namespace Hardcodet.Wpf.TaskbarNotification), which no package
// registry serves. Its TaskbarIcon hands on to H.NotifyIcon.Wpf's TaskbarIcon, a fork of it that keeps Icon,
// NoLeftClickDelay, DoubleClickCommand, ContextMenu, TrayPopup, TrayPopupOpen, TrayBalloonTipClicked, CloseBalloon,
// CloseTrayPopup, Visibility and Dispose as they were; only the members the fork renamed or retyped are mapped here.
using System;
using H.NotifyIcon;
using Fork = H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public enum PopupActivationMode { LeftClick, RightClick, DoubleClick, LeftOrRightClick, LeftOrDoubleClick, MiddleClick, All }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>The icon goes into the tray as soon as it is made, as it does when it is made in code.</summary>
        public TaskbarIcon()
        {
            ForceCreate(enablesEfficiencyMode: false);
        }

        /// <summary>The mouse event that opens the context menu.</summary>
        public new PopupActivationMode MenuActivation
        {
            get => Enum.Parse<PopupActivationMode>(base.MenuActivation.ToString());
            set => base.MenuActivation = Enum.Parse<Fork.PopupActivationMode>(value.ToString());
        }

        /// <summary>The mouse event that opens the TrayPopup.</summary>
        public new PopupActivationMode PopupActivation
        {
            get => Enum.Parse<PopupActivationMode>(base.PopupActivation.ToString());
            set => base.PopupActivation = Enum.Parse<Fork.PopupActivationMode>(value.ToString());
        }

        /// <summary>Shows a standard balloon tip with the given title, message and symbol.</summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol) =>
            ShowNotification(title, message, Enum.Parse<Fork.NotificationIcon>(symbol.ToString()));

        /// <summary>Opens the TrayPopup by the tray.</summary>
        public void ShowTrayPopup() => ShowTrayPopup(GetPopupTrayPosition());
    }
}
