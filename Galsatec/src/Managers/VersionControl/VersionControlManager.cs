/*
 * Runs check-in and check-out of files against the server for shares with version control enabled,
 * reporting each attempt through a progress item. CheckInFile and CheckoutFile both go through
 * PerformCheckoutActionForFile. It resolves the path to a server file and validates the file, its
 * share and its checkout state. It then either answers locally or calls GalsatecClient.Checkout.
 * Every outcome ends in CheckoutResult, which marks the item and notifies both a per-call handler
 * and the static ItemProgressHandler event. Separately, UpdatedShares builds a query over the
 * enabled shares, stores it for the support bundle and sends it through WelriNiaComms, and it runs
 * again whenever the drive configuration changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Notifications;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using WelriNia;
using Galsatec.Settings;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers.VersionControl
{
    internal static class CheckoutActionExtension
    {
        /// <summary>
        /// Maps an action to its localised label, lowercased when caps is false; any other action
        /// yields the fixed English fallback, which is returned unchanged whatever caps is.
        /// </summary>
        internal static string ToName(this CheckoutAction action, bool caps)
        {
            string name = action switch
            {
                CheckoutAction.CheckOut => Strings.CHECK_OUT,
                CheckoutAction.CheckIn => Strings.CHECK_IN,
                _ => "unknown checkout action"
            };

            if (name == "unknown checkout action")
                return name;

            return caps ? name : name.ToLower();
        }
    }

    /// <summary>
    /// Holds no state apart from the stored context-menu query and the global progress event; all
    /// members are static.
    /// </summary>
    internal class VersionControlManager
    {
        /// <summary>
        /// Runs once before the class is first used, so the drive-config subscription exists from
        /// then on; nothing in this class removes it.
        /// </summary>
        static VersionControlManager()
        {
            // Subscriptions
            Configuration.OnDriveConfigChanged += Configuration_OnDriveConfigChangedListener;
        }

        // Properties

        private static string? AdvancedQuerySyntaxForWindowsExplorerContextMenu { get; set; }

        // Methods

        public static async Task<bool> CheckInFile(string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler? localHandler)
        {
            // Returns true when the check-in succeeded or was skipped because the file was not
            // checked out, and false on any validation or server failure.
            return await PerformCheckoutActionForFile(CheckoutAction.CheckIn, path, warnWhenCheckoutsDisabled, localHandler);
        }

        public static async Task<bool> CheckoutFile(string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler? localHandler)
        {
            // Also returns true, without contacting the server, when the file is already checked
            // out by the current user.
            return await PerformCheckoutActionForFile(CheckoutAction.CheckOut, path, warnWhenCheckoutsDisabled, localHandler);
        }

        /// <summary>
        /// Checks that the path resolves to a version-controlled file on a known share before
        /// opening the details window on the UI thread; each failed check logs and shows a
        /// notification instead.
        /// </summary>
        public static void CheckoutDetails(string path)
        {
            if (path == null)
            {
                Logger.e("VCM[DETAILS] Cannot show details - null path");
                NotificationManager.ShowError(Strings.WHOOPS);
                return;
            }

            var fileName = Path.GetFileName(path);

            var galsatecFile = FileForVersionControlOperation(path);
            if (galsatecFile == null)
            {
                Logger.w($"VCM[DETAILS] Cannot show details - no file for {path}");
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUT_DETAILS_INVALID, "file", fileName));
                return;
            }

            // The share is looked up only to confirm it exists; the window receives just the path.
            var share = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (share == null)
            {
                Logger.w($"VCM[DETAILS] Cannot show details - no share for {path}");
                NotificationManager.ShowWarning(LocaliseManager.LocaliseUsingKeyValue(Strings.ERROR_CHECKOUT_DETAILS_INVALID, "file", fileName));
                return;
            }

            Utils.ThreadUtils.RunActionOnUIThread(new Action(() =>
            {
                new CheckoutDetailsWindow(path).Show();
            }));
        }

        /// <summary>
        /// Writes the enabled version-control shares, ordered by ShareId, then the stored Explorer
        /// context-menu query, or the no-match query if UpdatedShares has not stored one yet.
        /// </summary>
        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            // This is a deferred LINQ query, so Count() and the foreach each enumerate
            // MountedShares separately.
            var versionControlShares =
                FileSystemManager.MountedShares
                    .Where(x => x.Checkout?.Enabled ?? false)
                    .OrderBy(x => x.ShareId);

            await streamWriter.WriteLineAsync($"Version Control Shares: (count={versionControlShares.Count()})");

            foreach (var share in versionControlShares)
            {
                if (share.Checkout?.Enabled ?? false)
                {
                    // Example output line: "  - [RW] '3: Projects' - User can manage checkouts".
                    var writeAccess = share.Writable ? "RW" : "RO";
                    var managerAccess = share.Checkout.CurrentUserIsManager ? "User can manage checkouts" : "User is not a manager";
                    await streamWriter.WriteLineAsync($"  - [{writeAccess}] '{share.ShareId}: {share.Name}' - {managerAccess}");
                }
            }

            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("Explorer Context Menu AQS:");

            var aqsMessageForWindowsExplorerContextMenu = AdvancedQuerySyntaxForWindowsExplorerContextMenu;
            if (aqsMessageForWindowsExplorerContextMenu == null)
            {
                await streamWriter.WriteLineAsync("  - " + AdvancedQuerySyntax.NoMatch());
            }
            else
            {
                await streamWriter.WriteLineAsync("  - " + aqsMessageForWindowsExplorerContextMenu);
            }
        }

        /// <summary>
        /// The work runs in the background, so the caller returns before the query is sent and
        /// before the stored property changes.
        /// </summary>
        public static void UpdatedShares(List<GalsatecShare> shares)
        {
            ThreadUtils.RunActionInBackground(() =>
            {
                List<GalsatecShare> validShares = new List<GalsatecShare>();

                // Get Shares which have Version Control enabled
                foreach (var share in shares)
                {
                    if (share.Checkout?.Enabled == true)
                    {
                        validShares.Add(share);
                    }
                }

                // If none, exit
                if (validShares.Count == 0)
                {
                    // With no enabled shares, the no-match query is sent instead of a combined
                    // one.
                    WelriNiaComms.SendVersionControlAQS(AdvancedQuerySyntax.NoMatch());
                    return;
                }

                // Get AQS
                var aqsMessagePath = AdvancedQuerySyntax.IsRootedInShare(validShares);
                // The combined query requires both the file condition and a path rooted in one of
                // the enabled shares.
                var aqsMessageType = AdvancedQuerySyntax.IsFile(true);

                // Currently only used for Windows Explorer context menu.
                AdvancedQuerySyntaxForWindowsExplorerContextMenu = AdvancedQuerySyntax.And(aqsMessageType, aqsMessagePath);

                WelriNiaComms.SendVersionControlAQS(AdvancedQuerySyntaxForWindowsExplorerContextMenu);
            });
        }


        // Events

        public delegate void OnItemProgressHandler(CheckoutProgressItem? item);
        /// <summary>
        /// Global listener for checkout attempts, invoked on the UI thread once when an attempt
        /// starts and once with its final state.
        /// </summary>
        public static event OnItemProgressHandler? ItemProgressHandler;

        
        // Listeners

        private static void Configuration_OnDriveConfigChangedListener(string newDriveLetter)
        {
            // The new drive letter is not used; the query is rebuilt from all currently mounted
            // shares.
            UpdatedShares(FileSystemManager.MountedShares);
        }


        // Helpers

        private static async Task<bool> PerformCheckoutActionForFile(CheckoutAction action, string path, bool warnWhenCheckoutsDisabled, OnItemProgressHandler? localHandler)
        {
            // A null path never reaches the global event; only the local handler is told, and it
            // receives a null item.
            if (path == null)
            {
                Logger.w("VCM[PERFORM] Cannot operate on a null path");
                NotificationManager.ShowError(Strings.WHOOPS);
                localHandler?.Invoke(null);
                return false;
            }

            var fileName = Path.GetFileName(path);
            var actionName = action.ToName(false);
            var actionNameCaps = action.ToName(true);

            // The item is published before validation, so global listeners see every attempt that
            // has a path, including those that fail below.
            var item = new CheckoutProgressItem(action, path);
            Utils.ThreadUtils.RunActionOnUIThread(new Action(() => { ItemProgressHandler?.Invoke(item); }));

            // Each validation failure below returns false through CheckoutResult, which marks the
            // item Failed.
            var galsatecFile = FileForVersionControlOperation(path);
            if (galsatecFile == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a null file for {path}");
                var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, ["action", "file"], [actionName, fileName]);
                return CheckoutResult(false, errorMessage, item, localHandler);
            }

            var existingCheckout = galsatecFile.Checkout;
            if (existingCheckout == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a file with no checkout details {path}");
                var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, ["action", "file"], [actionName, fileName]);
                return CheckoutResult(false, errorMessage, item, localHandler);
            }

            if (galsatecFile.ServerPath == null)
            {
                Logger.w($"VCM[PERFORM] Cannot operate on a file for {path} with a null ServerPath");
                var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, ["action", "file"], [actionName, fileName]);
                return CheckoutResult(false, errorMessage, item, localHandler);
            }

            var share = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (share == null)
            {
                Logger.w($"VCM[PERFORM] Cannot find share for {path}");
                var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, ["action", "file"], [actionName, fileName]);
                return CheckoutResult(false, errorMessage, item, localHandler);
            }

            // When share.Checkout is null the comparison is false, so the attempt continues; when
            // warnWhenCheckoutsDisabled is false, shares with checkouts disabled also continue.
            if (share.Checkout?.Enabled == false && warnWhenCheckoutsDisabled)
            {
                Logger.w($"VCM[PERFORM] Checkouts are disabled for {path}");
                var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_INVALID_ITEM, ["action", "file"], [actionName, fileName]);
                // The item already sent to the global handler is marked failed, as in the other
                // validation exits above; the global handler shows the failure to the user.
                return CheckoutResult(false, errorMessage, item, localHandler);
            }

            // A check-in goes to the server only if the file is checked out by the current user,
            // or it is checked out and the user is a manager
            if (action == CheckoutAction.CheckIn)
            {
                var userIsManager = share.Checkout?.CurrentUserIsManager ?? false;
                // Example: a manager may check in a file checked out by another user, while a
                // non-manager may check in only their own checkout.
                var canCheckIn = (userIsManager && existingCheckout.IsCheckedOut) || existingCheckout.IsCheckedOutByCurrentUser;
                if (canCheckIn == false)
                {
                    if (existingCheckout.IsCheckedOutByOtherUser)
                    {
                        Logger.e($"VCM[PERFORM] Failed to {actionNameCaps} '{galsatecFile}' when checked out by somebody else");
                        var errorMessage = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_WHOOPS, ["action", "file"], [actionNameCaps, fileName]);
                        return CheckoutResult(false, errorMessage, item, localHandler);
                    }

                    // The file is not checked out at all, so the check-in counts as a success with
                    // no server call.
                    Logger.w($"VCM[PERFORM] Ignoring check-in because the file is not checked-out: {path}");
                    var message = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, ["action", "file"], [actionNameCaps, fileName]);
                    return CheckoutResult(true, message, item, localHandler);
                }
            }

            // Fail if we are trying to check-out and someone else has too
            if (action == CheckoutAction.CheckOut)
            {
                if (existingCheckout.IsCheckedOutByOtherUser)
                {
                    Logger.w($"VCM[PERFORM] Checkout failed for {path}. Checked-out by {existingCheckout.UserName}");
                    // The "when" value is the checkout date formatted by TimeAgo with the
                    // configured TimeAgoDaysLimit; a missing user name becomes empty.
                    var dict = new Dictionary<string, string>
                    {
                        ["name"] = fileName,
                        ["when"] = existingCheckout.Date.TimeAgo(SystemSettings.Checkout.TimeAgoDaysLimit),
                        ["user"] = existingCheckout.UserName ?? string.Empty
                    };
                    var errorMessage = LocaliseManager.LocaliseUsingDictionary(Strings.CHECKOUT_ERROR_BY_SOMEONE_ELSE, dict);
                    return CheckoutResult(false, errorMessage, item, localHandler);
                }
                else if (existingCheckout.IsCheckedOutByCurrentUser)
                {
                    Logger.w($"VCM[PERFORM] Ignoring check-out because the file is already checked-out: {path}");
                    var message = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, ["action", "file"], [actionNameCaps, fileName]);
                    return CheckoutResult(true, message, item, localHandler);
                }
            }

            // This is set only inside the callbacks below and stays false if neither of them runs.
            bool result = false;

            // The boolean argument is true for check-out and false for check-in; on success the
            // local file is updated so later checks see the new state.
            await GalsatecClient.Checkout(share, galsatecFile.ServerPath, action == CheckoutAction.CheckOut,
                () =>
                {
                    // Update the file
                    galsatecFile.SetCheckedOutByCurrentUser(action == CheckoutAction.CheckOut);

                    var message = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_SUCCESS, ["action", "file"], [actionNameCaps, fileName]);
                    result = CheckoutResult(true, message, item, localHandler);
                },
                (GalsatecError error) =>
                {
                    Logger.e($"VCM[PERFORM] Failed to {action.ToString()} for file: {galsatecFile}, error={error}");
                    var message = LocaliseManager.LocaliseUsingKeysAndValues(Strings.CHECKOUT_ERROR_WHOOPS, ["action", "file"], [actionNameCaps, fileName]);
                    result = CheckoutResult(false, message, item, localHandler);
                }
            );

            return result;
        }

        /// <summary>
        /// Finishes an attempt by setting the item's final state and, on success, sending a change
        /// notification for its path. It then calls the local handler on the current thread, posts
        /// the global event to the UI thread and returns success unchanged.
        /// </summary>
        private static bool CheckoutResult(bool success, string message, CheckoutProgressItem item, OnItemProgressHandler? localHandler)
        {
            if (success)
            {
                item.State = ProgressState.Complete;
                NativeMethods.SendChangedNotificationForFile(item.FilePath);
            }
            else
            {
                item.State = ProgressState.Failed;
            }

            localHandler?.Invoke(item);

            if (ItemProgressHandler != null)
                Utils.ThreadUtils.RunActionOnUIThread(new Action(() => { ItemProgressHandler?.Invoke(item); }));

            return success;
        }

        /// <summary>
        /// Resolves a path to a server file that can be checked in or out. It returns null, with a
        /// warning log, for null paths, root directories, items directly inside a root, unknown or
        /// invalid items, directories and shortcuts.
        /// </summary>
        static GalsatecFile? FileForVersionControlOperation(string path)
        {
            // Invalid checks
            if (path == null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out null item: {path}");
                return null;
            }

            var root = FileSystemManager.GetRootDirectoryMatching(path);
            if (root != null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out root item: {path}");
                return null;
            }

            // Path.GetDirectoryName returns null for a root such as C:\, so such paths stop here.
            var parentPath = Path.GetDirectoryName(path);
            if (parentPath == null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out item (no parent): {path}");
                return null;
            }
            
            // Items directly inside a root directory are rejected as well.
            root = FileSystemManager.GetRootDirectoryMatching(parentPath);
            if (root != null)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out root item: {path}");
                return null;
            }

            // Valid checks
            var item = GalsatecUtils.ParseCommandLinePath(path, out path) as GalsatecFile;
            // ParseCommandLinePath has replaced path through its out parameter, so later logs show
            // the parsed path.
            if (item == null || item.IsValid == false)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out item not found on server: {path}");
                return null;
            }

            if (item.IsDirectory)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out directory: {path}");
                return null;
            }

            if (item.IsShortcutLink)
            {
                Logger.w($"VCM[GETFILE] Cannot check-in/out shortcut: {path}");
                return null;
            }

            return item;
        }
    }
}
