/*
 * Opens at most one mashlet-chooser window per file named on a command line.
 * ShowChooseMashletsForPath trims the path, resolves it to a file and then to that file's share,
 * and shows an alert if either step fails. It then hands off to ShowChooseMashlets, which, on the
 * UI thread, brings forward a still-open window registered under the same key or else creates and
 * registers a new one. Each window's Closed handler removes its entry, so a later request opens a
 * fresh window.
 */
using System.Collections.Generic;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.UI.Mash;
using Galsatec.Utils;

namespace Galsatec.Managers.MaSH
{
    #region MashletsWindowManager

    class MashletsWindowManager
    {
        /// <summary>
        /// Keyed by share id concatenated with server path. Entries are added inside the UI-thread
        /// action and removed by each window's Closed handler.
        /// </summary>
        static private readonly Dictionary<string, ChooseMashletWindow> Windows = new Dictionary<string, ChooseMashletWindow>();

        public static void ShowChooseMashletsForPath(string commandLinePath)
        {
            //
            // Determine the file from the given path
            //
            if (string.IsNullOrEmpty(commandLinePath))
            {
                Logger.e("ChooseMahslets: Received empty path '" + commandLinePath + "'");
                ShowError("Galsatec",Strings.ERROR_GENERIC);
                return;
            }

            // Remove spurious whitespaces
            commandLinePath = commandLinePath.Trim();

            // The parsed item is cast with as, so a path that resolves to something other than a
            // file becomes null and takes the not-found branch. The out argument replaces
            // commandLinePath, so later log lines use the parsed form.
            GalsatecFile file = GalsatecUtils.ParseCommandLinePath(commandLinePath, out commandLinePath) as GalsatecFile;
            if (file == null)
            {
                Logger.e("ChooseMahslets: Cannot determine file for '" + commandLinePath + "'");
                ShowError(commandLinePath, Strings.NOT_FOUND);
                return;
            }

            GalsatecShare share = FileSystemManager.ShareForId(file.ShareId);
            if (share == null)
            {
                Logger.e("ChooseMahslets: Cannot determine share for '" + commandLinePath + "'");
                ShowError(commandLinePath, Strings.NOT_FOUND);
                return;
            }

            ShowChooseMashlets(share, file, commandLinePath);
        }

        static private void ShowChooseMashlets(GalsatecShare share, GalsatecFile file, string commandLinePath)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                // No separator is inserted; for example, share "7" and path "/a.txt" give the key
                // "7/a.txt".
                string key = share.ShareId + file.ServerPath;
                // An entry whose window has already closed does not block reuse; the check falls
                // through, and the entry is overwritten below.
                if (Windows.TryGetValue(key, out var existingWindow) && !existingWindow.IsClosed)
                {
                    Logger.i("ChooseMashlet[SHOW] Showing existing window for '" + commandLinePath + "'");
                    existingWindow.ShowWindow();
                    return;
                }

                Logger.i("ChooseMashlet[SHOW] Opening new window for '" + commandLinePath + "'");
                var window = new ChooseMashletWindow(share, file);
                Windows[key] = window;
                window.ShowWindow();
                // The captured key removes exactly this window's entry, which lets the same file
                // open a new chooser afterwards.
                window.Closed += (sender, args) =>
                {
                    Logger.i("ChooseMashlet[SHOW] Closed window for '" + commandLinePath + "'");
                    Windows.Remove(key);
                };
            });
        }

        private static void ShowError(string title, string message)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                UIUtils.Alert(null, title: title, message: message);
            });
        }
    }
    #endregion
}
