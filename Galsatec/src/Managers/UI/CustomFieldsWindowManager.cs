/*
 * Opens one custom-fields window per file named by a command-line path, after checking that the
 * appliance supports the feature and resolving the path to a file and its share.
 * ShowCustomFieldsForPath validates and resolves the path on the calling thread. ShowCustomFields
 * then does its work on the UI thread, where the static Windows map is read and written. A second
 * request for the same file brings the open window forward instead of creating another, and each
 * window removes itself from the map when it closes.
 */
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI.WebCustomFields;
using Galsatec.Utils;
using System.Collections.Generic;
using System.Windows;

namespace Galsatec.Managers.UI
{
    class CustomFieldsWindowManager
    {
        /// <summary>
        /// Open windows, keyed by the share id concatenated with the file's server path; entries
        /// are added when a window opens and removed by its Closed handler.
        /// </summary>
        private static readonly Dictionary<string, CustomFieldsWindow> Windows = [];

        public static void ShowCustomFieldsForPath(string commandLinePath)
        {
            if (!NetUtils.ApplianceSupportsFeature("CustomFields", SystemSettings.CustomFields.MinumimAPIVersion))
            {
                ShowError(Strings.CUSTOM_FIELDS, Strings.MESSAGE_FEATURE_REQUIRES_UPDATE);
                return;
            }

            if (string.IsNullOrEmpty(commandLinePath))
            {
                Logger.e("CustomFields: Received empty path '" + commandLinePath + "'");
                ShowError("Galsatec", Strings.ERROR_GENERIC);
                return;
            }

            // The path is trimmed before parsing; the parse call then overwrites commandLinePath
            // with its out value, so later log lines, error titles and windows use the parsed
            // form.
            commandLinePath = commandLinePath.Trim();


            if (GalsatecUtils.ParseCommandLinePath(commandLinePath, out commandLinePath) is not GalsatecFile file)
            {
                Logger.e("CustomFields: Cannot determine file for '" + commandLinePath + "'");
                ShowError(commandLinePath, Strings.NOT_FOUND);
                return;
            }

            var share = FileSystemManager.ShareForId(file.ShareId);

            if (share == null)
            {
                Logger.e("CustomFields: Cannot determine share for '" + commandLinePath + "'");
                ShowError(commandLinePath, Strings.NOT_FOUND);
                return;
            }

            ShowCustomFields(share, file, commandLinePath);
        }

        #region Privates

        private static void ShowCustomFields(GalsatecShare share, GalsatecFile file, string commandLinePath)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // For example, share id "s1" and server path "/docs/a.txt" give the key
                // "s1/docs/a.txt".
                var key = share.ShareId + file.ServerPath;
                // A closed window that is still in the map is not reused; a new window replaces it
                // below.
                if (Windows.TryGetValue(key, out CustomFieldsWindow window) && !window.IsClosed)
                {
                    Logger.i("CustomFields[SHOW] Showing existing window for '" + commandLinePath + "'");
                    window.ShowWindow();
                    return;
                }

                var address = LoginManager.ServerAddress;
                if (address == null)
                {
                    Logger.w("CustomFields[SHOW] Signed-out for '" + commandLinePath + "'");
                    return;
                }

                Logger.i("CustomFields[SHOW] Opening new window for '" + commandLinePath + "'");
                window = new CustomFieldsWindow(address, share, file);
                Windows[key] = window;
                window.ShowWindow();

                window.Closed += (sender, args) =>
                {
                    Logger.i("CustomFields[SHOW] Closed window for '" + commandLinePath + "'");
                    Windows.Remove(key);
                };
            });
        }

        private static void ShowError(string title, string message)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                UIUtils.Alert(null, title, message, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning, System.Windows.HorizontalAlignment.Center);
            });
        }

        #endregion
    }
}
