/*
 * Handles file check-in and check-out on shares with checkouts enabled, and reports progress
 * through CheckoutProgressItem objects. An operation resolves the path to a server file, validates
 * its checkout attributes and share, and treats some cases as no-ops before calling the server.
 * Most outcomes pass through checkoutResult, which sets the item's state and notifies both the
 * per-call handler and the static ItemProgressHandler event. UpdatedShares builds an Advanced
 * Query Syntax filter over checkout-enabled shares and sends it through WelriNiaComms. It runs
 * again whenever the drive configuration changes, through a listener registered by the static
 * constructor, and the last filter built is written into support bundles.
 */
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Net.Client;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Galsatec.Managers
{
    class VersionControlManager
    {
        public delegate void OnItemProgressHandler(CheckoutProgressItem item);
        /// <summary>
        /// For a non-null path, this is raised on the UI thread with the same item when an
        /// operation starts and again through checkoutResult when it ends.
        /// </summary>
        static public event OnItemProgressHandler ItemProgressHandler;

        /// <summary>
        /// Holds the last filter built by UpdatedShares. It stays null until checkout-enabled
        /// shares are seen, and the NoMatch branch sends a query without changing it.
        /// </summary>
        private static string AdvancedQuerySyntaxForWindowsExplorerContextMenu { get; set; }

        /// <summary>
        /// Registers the drive-config listener the first time the class is used, so later drive
        /// letter changes rebuild and resend the filter.
        /// </summary>
        static VersionControlManager()
        {
            Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
        }

        /// <summary>
        /// Runs in the background and returns at once. A share counts only when its Checkout is
        /// non-null and Enabled is true. With no such share, a NoMatch query is sent. Otherwise the
        /// filter matches files rooted in any of those shares.
        /// </summary>
        public static void UpdatedShares(List<GalsatecShare> shares)
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                List<GalsatecShare> checkoutShares = new List<GalsatecShare>();
                foreach (var share in shares)
                {
                    if (share.Checkout?.Enabled ?? false)
                    {
                        checkoutShares.Add(share);
                    }
                }
                if (checkoutShares.Count == 0)
                {
                    WelriNiaComms.SendVersionControlAQS(AdvancedQuerySyntax.NoMatch());
                    return;
                }
                var tagMatchesQuery = AdvancedQuerySyntax.IsRootedInShare(checkoutShares);
                var tagIsFileQuery = AdvancedQuerySyntax.IsFile(true);
                AdvancedQuerySyntaxForWindowsExplorerContextMenu = AdvancedQuerySyntax.And(new string[] { tagIsFileQuery, tagMatchesQuery });
                WelriNiaComms.SendVersionControlAQS(AdvancedQuerySyntaxForWindowsExplorerContextMenu);
            });
        }

        public static async Task<bool> CheckInFile(string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler localHandler)
        {
            return await PerformCheckoutActionForFile(CheckoutAction.CheckIn, path, warnWhenCheckoutsDisabled, localHandler);
        }

        public static async Task<bool> CheckoutFile(string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler localHandler)
        {
            return await PerformCheckoutActionForFile(CheckoutAction.CheckOut, path, warnWhenCheckoutsDisabled, localHandler);
        }

        /// <summary>
        /// Returns true for a server success or for a no-op reported as success. On the null-path
        /// and checkouts-disabled exits, the local handler receives null. On every other exit, it
        /// receives the item through checkoutResult once the item's state is set.
        /// </summary>
        private static async Task<bool> PerformCheckoutActionForFile(CheckoutAction action, string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler localHandler)
        {
            if (path == null)
            {
                Logger.w("VCM[PERFORM] Cannot operate on a null path");
                NotificationManager.ShowError(Strings.WHOOPS, null);
                localHandler?.Invoke(null);
                return false;
            }
            var fileName = Path.GetFileName(path);

            // Invalid-item errors use the plain action name. The capitalised form goes into
            // success messages and the other error messages.
            var actionName = action.ToName();
            var actionNameCaps = action.ToName(true);

            // The item is announced to ItemProgressHandler before any validation, so listeners see
            // the start even when the file is then rejected.
            var item = new CheckoutProgressItem(action, path);
            ThreadUtils.RunActionOnUIThread(() =>
            {
                VersionControlManager.ItemProgressHandler?.Invoke(item);
            });

            // Get file
            var galsatecFile = fileForVersionControlOperation(path);
            if (galsatecFile == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a null file for {path}");
                var error = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, new string[] { "action", "file" }, new string[] { actionName, fileName });
                return checkoutResult(false, error, item, localHandler);
            }

            // Get attributes
            var attrs = galsatecFile.Checkout;
            if (attrs == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a file with no checkout details {path}");
                var error = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, new string[] { "action", "file" }, new string[] { actionName, fileName });
                return checkoutResult(false, error, item, localHandler);
            }

            // Get path
            if (galsatecFile.ServerPath == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a file for {path} with a null ServerPath");
                var error = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, new string[] { "action", "file" }, new string[] { actionName, fileName });
                return checkoutResult(false, error, item, localHandler);
            }

            // Get Share
            var share = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (share == null)
            {
                Logger.w($"VCM[PERFORM] Cannot find share for {path}");
                var error = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, new string[] { "action", "file" }, new string[] { actionName, fileName });
                return checkoutResult(false, error, item, localHandler);
            }

            // Ignore if disabled
            if (share.Checkout?.Enabled == false && warnWhenCheckoutsDisabled)
            {
                Logger.w($"VCM[PERFORM] Checkouts are disabled for {path}");
                checkoutResult(false, null, item, null);
                localHandler?.Invoke(null);
                return false;
            }

            // Ignore Check-in if not checked-out
            if (action == CheckoutAction.CheckIn &&
                !((share.Checkout?.CurrentUserIsManager == true && attrs.IsCheckedOut) || attrs.IsCheckedOutByCurrentUser))
            {
                if (attrs.IsCheckedOutByOtherUser)
                {
                    Logger.e($"VCM[PERFORM] Failed to {actionNameCaps} '{galsatecFile}' when checked out by somebody else");
                    var error = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_WHOOPS, new string[] { "action", "file" }, new string[] { actionNameCaps, fileName });
                    return checkoutResult(false, error, item, localHandler);
                }

                Logger.w($"VCM[PERFORM] Ignoring check-in because the file is not checked-out: {path}");
                var success = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, new string[] { "action", "file" }, new string[] { actionNameCaps, fileName });
                return checkoutResult(true, success, item, localHandler);
            }

            // Ignore Check-out if already checked-out
            if (action == CheckoutAction.CheckOut)
            {
                if (attrs.IsCheckedOutByOtherUser)
                {
                    Logger.w($"VCM[PERFORM] Checkout failed for {path}. Checked-out by {attrs.UserName}");
                    var dict = new Dictionary<string, string>()
                    {
                        { "name", fileName },
                        { "when",  attrs.Date.TimeAgo(Galsatec.Settings.SystemSettings.Checkout.TimeAgoDaysLimit)},
                        { "user", attrs.UserName ?? string.Empty }
                    };
                    var error = LocaliseManager.LocaliseUsingDictionary(Strings.CHECKOUT_ERROR_BY_SOMEONE_ELSE, dict);
                    return checkoutResult(false, error, item, localHandler);
                }

                if (attrs.IsCheckedOutByCurrentUser)
                {
                    Logger.w($"VCM[PERFORM] Ignoring check-out because the file is already checked-out: {path}");
                    var success = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, new string[] { "action", "file" }, new string[] { actionNameCaps, fileName });
                    return checkoutResult(true, success, item, localHandler);
                }
            }

            // Perform the Check-in/out
            var result = false;
            await GalsatecClient.Checkout(share, galsatecFile.ServerPath,
                (action == CheckoutAction.CheckOut), () =>
                {
                    // Sets the local file's checkout flag to match the action: true after a
                    // check-out, false after a check-in.
                    galsatecFile.SetCheckedOutByCurrentUser(action == CheckoutAction.CheckOut);
                    var msg = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, new string[] { "action", "file" }, new string[] { actionNameCaps, fileName });
                    result = checkoutResult(true, msg, item, localHandler);
                }, (error) =>
                {
                    Logger.e($"VCM[PERFORM] Failed to {action} for file: {galsatecFile}, error={error}");
                    var msg = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_WHOOPS, new string[] { "action", "file" }, new string[] { actionNameCaps, fileName });
                    result = checkoutResult(false, msg, item, localHandler);
                });
            return result;
        }

        /// <summary>
        /// On success, marks the item Complete and sends a changed notification for its file path.
        /// On failure, marks it Failed. The local handler is called on the current thread, while
        /// the event is posted to the UI thread and only when it has subscribers.
        /// </summary>
        private static bool checkoutResult(bool success, string message, CheckoutProgressItem item, OnItemProgressHandler localHandler)
        {
            if (success)
            {
                item.State = ProgressState.Complete;
                NativeMethods.SendChangedNotificationForFile(item.FilePath, false);
            }
            else
            {
                item.State = ProgressState.Failed;
            }

            if (localHandler != null)
            {
                localHandler(item);
            }

            if (VersionControlManager.ItemProgressHandler != null)
            {
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    VersionControlManager.ItemProgressHandler?.Invoke(item);
                });
            }
            return success;
        }

        /// <summary>
        /// Resolves the file with the same rules as a check-in or check-out, then looks up its
        /// share. Only when both succeed does it open a CheckoutDetailsWindow on the UI thread. A
        /// null path shows a generic error, and the other failures show a warning naming the file.
        /// </summary>
        public static void CheckoutDetails(string path)
        {
            if (path == null)
            {
                Logger.e($"VCM[DETAILS] Cannot show details - null path");
                NotificationManager.ShowError(Strings.WHOOPS, null);
                return;
            }

            var fileName = Path.GetFileName(path);

            var galsatecFile = fileForVersionControlOperation(path);
            if (galsatecFile == null)
            {
                Logger.w($"VCM[DETAILS] Cannot show details - no file for {path}");
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUT_DETAILS_INVALID, "file", fileName, LocaliseOptions.None), null);
                return;
            }

            var share = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (share == null)
            {
                Logger.w($"VCM[DETAILS] Cannot show details - no share for {path}");
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUT_DETAILS_INVALID, "file", fileName, LocaliseOptions.None), null);
                return;
            }

            ThreadUtils.RunActionOnUIThread(() =>
            {
                var detailsWindow = new CheckoutDetailsWindow(path);
                detailsWindow.Show();
            });
        }

        /// <summary>
        /// Returns null for any of these: a null path, a share root, a path with no parent, a
        /// direct child of a share root, anything ParseCommandLinePath does not resolve to a valid
        /// GalsatecFile, a directory, or a shortcut. For example, a file sitting directly in a
        /// mounted share's root is rejected because its parent matches a root.
        /// </summary>
        private static GalsatecFile fileForVersionControlOperation(string path)
        {
            // We cannot operate on null
            if (path == null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out null item: {path}");
                return null;
            }

            // Cannot check-in a share
            if (FileSystemManager.GetRootDirectoryMatching(path) != null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out root item: {path}");
                return null;
            }

            var parentPath = Path.GetDirectoryName(path);

            // Cannot if not belonging to a parent
            if (parentPath == null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out item (no parent): {path}");
                return null;
            }

            // Cannot if parent is root
            if (FileSystemManager.GetRootDirectoryMatching(parentPath) != null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out root item: {path}");
                return null;
            }

            // Get file details for path
            var galsatecFile = GalsatecUtils.ParseCommandLinePath(path, out path) as GalsatecFile;
            if (galsatecFile == null || !galsatecFile.IsValid)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out item not found on server: {path}");
                return null;
            }

            if (galsatecFile.IsDirectory)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out directory: {path}");
                return null;
            }

            if (galsatecFile.IsShortcutLink)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out shortcut: {path}");
                return null;
            }

            return galsatecFile;
        }

        /// <summary>
        /// The new drive letter is not used; the filter is rebuilt from all currently mounted
        /// shares.
        /// </summary>
        private static void Configuration_OnDriveConfigChangedListener(string newDriveLetter)
        {
            VersionControlManager.UpdatedShares(FileSystemManager.MountedShares);
        }

        /// <summary>
        /// Lists the checkout-enabled mounted shares in ShareId order, each with its read/write
        /// access and whether the user can manage checkouts. It then writes the stored Explorer
        /// filter, or NoMatch when none has been built.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            var versionControlShares = FileSystemManager.MountedShares.Where(x => x.Checkout?.Enabled == true).OrderBy(x => x.ShareId);
            await streamWriter.WriteLineAsync($"Version Control Shares: (count={versionControlShares.Count()})");
            foreach (var share in versionControlShares)
            {
                if (share.Checkout?.Enabled == true)
                {
                    var access = share.Writable ? "RW" : "RO";
                    var user = share.Checkout.CurrentUserIsManager ? "User can manage checkouts" : "User is not a manager";
                    await streamWriter.WriteLineAsync($"  - [{access}] '{share.ShareId}: {share.Name}' - {user}");
                }
            }
            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("Explorer Context Menu AQS:");
            if (AdvancedQuerySyntaxForWindowsExplorerContextMenu == null)
            {
                await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntax.NoMatch());
            }
            else
            {
                await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntaxForWindowsExplorerContextMenu);
            }
        }
    }
}
