using DokanNet;
using Galsatec.Managers.Cache;
using Galsatec.Managers.FileAssociations;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.ServiceLinking.Utils;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI.Services.LinkService;
using Galsatec.Utils;

namespace Galsatec.Managers.ServiceLinking
{
    /// <summary>
    /// The bool returned after each attempt decides whether polling continues.
    /// </summary>
    public delegate bool ShouldContinuePollingCallback(bool linkedSuccessfully);
    delegate void GalsatecLinkServiceCallback(bool cancelled);
    /// <summary>
    /// Only the two failure callbacks carry a GalsatecError with the service. The others pass a
    /// share or nothing.
    /// </summary>
    public interface IGalsatecLinkServiceManagerInterface
    {
        void GalsatecLinkServiceManagerLinkingShare(GalsatecShare share);
        void GalsatecLinkServiceManagerRefreshingShare(GalsatecShare share);
        void GalsatecLinkServiceManagerRefreshingServices();
        void GalsatecLinkServiceManagerRefreshedServices();
        void GalsatecLinkServiceManagerCancelledOperation();
        void GalsatecLinkServiceManagerFailedToLink(Galsatec.Models.WelriNia service, GalsatecError error);
        void GalsatecLinkServiceManagerFailedToUnlink(Galsatec.Models.WelriNia service, GalsatecError error);
    }

    /// <summary>
    /// Links and unlinks the user's cloud services. A share whose listing answers
    /// SERVICE_AUTH_REQUIRED gets a pseudo shortcut in its root folder; opening it shows the
    /// service's sign-in page in a LinkServiceWindow. Progress goes to the one Delegate.
    /// </summary>
    internal static class GalsatecLinkServiceManager
    {
        public static IGalsatecLinkServiceManagerInterface? Delegate { get; set; }

        /// <summary>
        /// Shares waiting for their service to be linked, keyed by GalsatecLinkServiceUtils.KeyForShare.
        /// </summary>
        private static readonly Dictionary<string, GalsatecLinkServiceItem> ShareItems = new();

        /// <summary>
        /// Open link windows keyed by GalsatecLinkServiceUtils.KeyForItem; only touched on the UI thread.
        /// </summary>
        private static Dictionary<string, LinkServiceWindow> Windows => windows ??= new();
        private static Dictionary<string, LinkServiceWindow> windows;

        #region Pseudo shortcut

        private static string PseudoLinkServiceShortcutName => $"Galsatec {Strings.LINK_ACCOUNT}.webloc";

        private static FileInformation? _PseudoLinkServiceShortcutFileInformation = null;
        public static FileInformation PseudoLinkServiceShortcutFileInformation => _PseudoLinkServiceShortcutFileInformation ??=
            new GalsatecPseudoFileItem(SystemSettings.FileSystem.LocalPathSeparatorString, PseudoLinkServiceShortcutName).ItemFileInfo();

        public static bool IsPseudoLinkServiceShortcutForDrivePath(string drivePath)
        {
            if (drivePath == null || !HasShareItems)
            {
                return false;
            }
            if (!string.Equals(Path.GetFileName(drivePath), PseudoLinkServiceShortcutName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return ItemForShareRootDirectory(Path.GetDirectoryName(drivePath)) != null;
        }

        /// <summary>
        /// A listing of the root folder of a share that needs its service linked gets the shortcut
        /// when it matches the search pattern.
        /// </summary>
        public static bool FileInformationForPseudoLinkServiceShortcutForDrivePath(string directoryName, string searchPattern, out FileInformation fileInfo)
        {
            fileInfo = default;
            if (directoryName == null || !HasShareItems)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(searchPattern) && !RegexUtils.IsDosWildcardMatch(PseudoLinkServiceShortcutName, searchPattern))
            {
                return false;
            }
            if (ItemForShareRootDirectory(directoryName) == null)
            {
                return false;
            }
            fileInfo = PseudoLinkServiceShortcutFileInformation;
            return true;
        }

        private static bool HasShareItems
        {
            get
            {
                lock (ShareItems)
                {
                    return ShareItems.Count > 0;
                }
            }
        }

        private static GalsatecLinkServiceItem? ItemForShareRootDirectory(string? directory)
        {
            if (directory == null || !FileSystemCache.GetServerPath(directory, out var share, out var serverPath) || share == null)
            {
                return null;
            }
            // Only the share's own root (a share, or a pointer to one) holds the shortcut.
            if (!string.IsNullOrEmpty(serverPath) && serverPath != SystemSettings.FileSystem.RemotePathSeparatorString)
            {
                return null;
            }
            lock (ShareItems)
            {
                return ShareItems.TryGetValue(GalsatecLinkServiceUtils.KeyForShare(share), out var item) ? item : null;
            }
        }

        #endregion

        #region Share service authentication

        /// <summary>
        /// Records that the share's listing needs its service linked. True when the share was not
        /// waiting already, so its folder changed (the shortcut appears).
        /// </summary>
        public static bool ServiceAuthRequired(GalsatecShare share, GalsatecError error)
        {
            if (share == null)
            {
                return false;
            }
            var dictionary = JSONUtils.DictionaryForJSON(error.Reason);
            var item = dictionary == null ? null : new GalsatecLinkServiceItem(share, dictionary);
            if (item == null || !item.IsValid)
            {
                Logger.w($"LinkService[AUTH]: Invalid SERVICE_AUTH_REQUIRED response for share '{share.Name}':\n{error.Reason}");
                return false;
            }
            lock (ShareItems)
            {
                var key = GalsatecLinkServiceUtils.KeyForShare(share);
                var added = !ShareItems.ContainsKey(key);
                ShareItems[key] = item;
                if (added)
                {
                    Logger.i($"LinkService[AUTH]: Share '{share.Name}' requires service '{item.ServiceId}'");
                }
                return added;
            }
        }

        /// <summary>
        /// The share listed normally. True when it was waiting for its service, so its folder
        /// changed (the shortcut goes).
        /// </summary>
        public static bool ServiceAuthNotRequired(GalsatecShare share)
        {
            if (share == null)
            {
                return false;
            }
            lock (ShareItems)
            {
                var removed = ShareItems.Remove(GalsatecLinkServiceUtils.KeyForShare(share));
                if (removed)
                {
                    Logger.i($"LinkService[AUTH]: Share '{share.Name}' no longer requires a service");
                }
                return removed;
            }
        }

        #endregion

        #region Link / unlink

        /// <summary>
        /// Opened from the pseudo shortcut: shows the link page of the service its share needs.
        /// </summary>
        public static void LinkServiceForDrivePath(string drivePath, FileAssociationsOpenCallback callback)
        {
            var item = ItemForShareRootDirectory(Path.GetDirectoryName(drivePath));
            if (item?.Share == null)
            {
                Logger.w($"LinkService[LINK]: No service to link for '{drivePath}'");
                callback?.Invoke(false, Strings.NOT_FOUND);
                return;
            }

            Logger.i($"LinkService[LINK]: Linking '{item.ServiceId}' for share '{item.Share.Name}'");
            Delegate?.GalsatecLinkServiceManagerLinkingShare(item.Share);
            ShowLinkServiceWindowForItem(item, (cancelled) =>
            {
                ThreadUtils.RunActionInBackground(async () =>
                {
                    await RefreshAfterLinkServiceWindowClosed(cancelled, true);
                });
            });
            callback?.Invoke(true, null);
        }

        /// <summary>
        /// Asks the server for the service's link page (it answers SERVICE_AUTH_REQUIRED with the
        /// page's address) and shows it.
        /// </summary>
        public static async Task LinkServiceForService(Galsatec.Models.WelriNia service)
        {
            Logger.i($"LinkService[LINK]: Retrieving link metadata for '{service.ServiceId}'");
            await GalsatecClient.RetrieveLinkServiceMetadataForService(service, (headers, result) =>
            {
                // Nothing to authorise: the service is linked already.
                Logger.i($"LinkService[LINK]: '{service.ServiceId}' needs no authorisation");
                ThreadUtils.RunActionInBackground(async () =>
                {
                    await RefreshAfterLinkServiceWindowClosed(false, true);
                });
            }, (error) =>
            {
                var item = GalsatecLinkServiceUtils.ExtractServiceItemFromLinkServiceResponse(service, error);
                if (item == null)
                {
                    Logger.w($"LinkService[LINK]: Failed to link '{service.ServiceId}'. Reason: {error.Reason}");
                    Delegate?.GalsatecLinkServiceManagerFailedToLink(service, error);
                    return;
                }
                ShowLinkServiceWindowForItem(item, (cancelled) =>
                {
                    ThreadUtils.RunActionInBackground(async () =>
                    {
                        await RefreshAfterLinkServiceWindowClosed(cancelled, true);
                    });
                });
            });
        }

        public static async Task UnlinkServiceForService(Galsatec.Models.WelriNia service)
        {
            var message = LocaliseManager.LocaliseUsingKeyValue(Strings.MESSAGE_UNLINK_SERVICE, "name", service.Title);
            if (!GalsatecLinkServiceUtils.ConfirmIntentionWithMessage(message))
            {
                Delegate?.GalsatecLinkServiceManagerCancelledOperation();
                return;
            }

            Logger.i($"LinkService[UNLINK]: Unlinking '{service.ServiceId}'");
            await GalsatecClient.UnlinkService(service, () =>
            {
                ThreadUtils.RunActionInBackground(async () =>
                {
                    await RefreshAfterLinkServiceWindowClosed(false, false);
                });
            }, (error) =>
            {
                Logger.w($"LinkService[UNLINK]: Failed to unlink '{service.ServiceId}'. Reason: {error.Reason}");
                Delegate?.GalsatecLinkServiceManagerFailedToUnlink(service, error);
            });
        }

        public static Task PollServicesUntilLinkedForItem(GalsatecLinkServiceItem item, ShouldContinuePollingCallback pollCallback)
        {
            return GalsatecLinkServiceUtils.PollServicesUntilLinkedForItem(item, pollCallback);
        }

        /// <summary>
        /// Refreshes the user profile (and so the services and their link states).
        /// </summary>
        public static async Task RefreshServices()
        {
            Delegate?.GalsatecLinkServiceManagerRefreshingServices();
            await GalsatecLinkServiceUtils.RefreshUserProfile((success, error) =>
            {
                Delegate?.GalsatecLinkServiceManagerRefreshedServices();
            });
        }

        /// <summary>
        /// Shows one link window per item; the callback hears whether the user left without linking.
        /// </summary>
        private static void ShowLinkServiceWindowForItem(GalsatecLinkServiceItem item, GalsatecLinkServiceCallback callback)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                var key = GalsatecLinkServiceUtils.KeyForItem(item) ?? string.Empty;
                if (Windows.TryGetValue(key, out var existingWindow) && !existingWindow.IsClosed)
                {
                    existingWindow.ShowWindow();
                    return;
                }

                var serverAddress = LoginManager.LoginDetails?.ServerAddress;
                if (string.IsNullOrEmpty(serverAddress))
                {
                    Logger.w($"LinkService[LINK]: Not signed in - not linking '{item.ServiceId}'");
                    callback(true);
                    return;
                }

                var window = new LinkServiceWindow(serverAddress, item, GalsatecLinkServiceUtils.ShouldPollServicesForSuccessForServiceId(item.ServiceId));
                Windows[key] = window;
                window.LinkServiceWindowClosed += (serviceItem, linkedSuccessfully) =>
                {
                    Windows.Remove(key);
                    callback(!linkedSuccessfully);
                };
                window.ShowWindow();
            });
        }

        /// <summary>
        /// After a link, the shares that needed a service are listed again; after an unlink, the
        /// others are, since they may need it now.
        /// </summary>
        private static async Task RefreshAfterLinkServiceWindowClosed(bool cancelled, bool linking)
        {
            if (cancelled)
            {
                Delegate?.GalsatecLinkServiceManagerCancelledOperation();
                return;
            }

            Delegate?.GalsatecLinkServiceManagerRefreshingServices();
            await GalsatecLinkServiceUtils.RefreshUserProfile(null);

            InvalidatingShareCallback progressCallback = (share, drivePath) =>
            {
                Delegate?.GalsatecLinkServiceManagerRefreshingShare(share);
            };
            if (linking)
            {
                await GalsatecLinkServiceUtils.RefreshOfflineShares(progressCallback);
            }
            else
            {
                await GalsatecLinkServiceUtils.RefreshOnlineShares(progressCallback);
            }
            Delegate?.GalsatecLinkServiceManagerRefreshedServices();
        }

        #endregion
    }
}
