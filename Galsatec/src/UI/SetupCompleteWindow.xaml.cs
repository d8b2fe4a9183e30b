/*
 * Ends setup with two choices, each closing the window first: open the mounted drive in Explorer,
 * or open settings at the account tab.
 */
using Galsatec.Managers.FileSystem;
using Galsatec.Utils;
using System.Windows;
using Galsatec.Managers.UI;

namespace Galsatec.UI
{
    public partial class SetupCompleteWindow : Window
    {
        public SetupCompleteWindow()
        {
            InitializeComponent();
        }

        private void ButtonOpenDrive_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // The mount check runs in the background. Explorer opens only if the drive is mounted.
            ThreadUtils.RunActionInBackground(() =>
            {
                if (MountManager.IsMounted)
                {
                    ProcessUtils.StartExplorerWithGalsatecDrive();
                }
            });
        }

        private void ButtonOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            Close();
            UIManager.ShowSettings(SettingsWindowItem.AccountTab);
        }

    }
}
