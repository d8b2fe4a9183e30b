/*
 * Supports linking external services. It builds cache keys for link items, refreshes the user
 * profile and the share directories, and turns a SERVICE_AUTH_REQUIRED 404 into a
 * GalsatecLinkServiceItem. It also asks the user to confirm and polls the user's services until
 * the item's service reports as linked. Polling calls itself again after each round until the
 * caller's callback says to stop or a linked match is found.
 */
using Galsatec.Logging;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galsatec.Managers.ServiceLinking.Utils
{
    class GalsatecLinkServiceUtils
    {
        /// <summary>
        /// Returns "share:&lt;ItemShareId&gt;" when the item carries a share. Otherwise it returns
        /// "service:&lt;ServiceId&gt;" from the response's extra data, or null when neither is
        /// available. For example, a service item whose extra.service is "abc" gives "service:abc".
        /// </summary>
        public static string? KeyForItem(GalsatecLinkServiceItem item)
        {
            if (item.Share != null)
            {
                return KeyForShare(item.Share);
            }
            if (item.ServiceId != null)
            {
                return KeyForServiceId(item.ServiceId);
            }
            return null;
        }

        public static string KeyForShare(GalsatecShare share)
        {
            return $"share:{share.ItemShareId}";
        }

        public static string KeyForServiceId(string serviceId)
        {
            return $"service:{serviceId}";
        }

        /// <summary>
        /// Wraps the login manager's profile refresh. It logs a warning with the error reason, then
        /// passes the success flag and error unchanged to the optional callback.
        /// </summary>
        public static async Task RefreshUserProfile(RefreshUserProfileCallback callback)
        {
            // 1. Refresh user profile for updated item metadata
            await LoginManager.RefreshUserProfile((bool success, GalsatecError? error) =>
            {
                if (error != null)
                {
                    Logger.w($"LinkService[REFRESH]: Failed to refresh services. Reason: {error.Reason}");
                }
                callback?.Invoke(success, error);
            });
        }

        /// <summary>
        /// This and RefreshOnlineShares differ only in the flag passed to
        /// InvalidateShareDirectoriesWithServiceAuthRequired: true here, false there.
        /// </summary>
        public static async Task RefreshOfflineShares(InvalidatingShareCallback progressCallback)
        {
            await DirectoryCache.InvalidateShareDirectoriesWithServiceAuthRequired(true, progressCallback);
        }

        public static async Task RefreshOnlineShares(InvalidatingShareCallback progressCallback)
        {
            await DirectoryCache.InvalidateShareDirectoriesWithServiceAuthRequired(false, progressCallback);
        }

        /// <summary>
        /// Returns an item only for a 404 that meets three conditions: its extracted error is
        /// SERVICE_AUTH_REQUIRED, its reason parses into a dictionary, and its extra section holds
        /// non-blank service and uri values. Any other error yields null. A warning is logged when
        /// parsing or validation fails.
        /// </summary>
        public static GalsatecLinkServiceItem? ExtractServiceItemFromLinkServiceResponse(Galsatec.Models.WelriNia service, GalsatecError error)
        {
            if (error.StatusCode != HttpStatusCode.NotFound)
            {
                return null;
            }
            var extractedError = JSONUtils.ExtractError(error.Reason);
            if (extractedError != "SERVICE_AUTH_REQUIRED")
            {
                return null;
            }

            var dictionary = JSONUtils.DictionaryForJSON(error.Reason);
            if (dictionary == null)
            {
                Logger.w($"LinkService[Utils]: Failed to parse SERVICE_AUTH_REQUIRED response for metadata:\n{error.Reason}");
                return null;
            }

            var item = new GalsatecLinkServiceItem(service, dictionary);
            if (!item.IsValid)
            {
                Logger.w($"LinkService[Utils]: Invalid SERVICE_AUTH_REQUIRED response for metadata:\n{error.Reason}");
                return null;
            }
            return item;
        }

        /// <summary>
        /// Shows a Yes/Cancel question box with no owner window. Any result other than Yes returns
        /// false.
        /// </summary>
        public static bool ConfirmIntentionWithMessage(string message)
        {
            var confirmation = UIUtils.AlertYN(null, message, MessageBoxImage.Question, Strings.YES, Strings.CANCEL, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonAmber);
            if (confirmation != MessageBoxResult.Yes)
            {
                Logger.w("LinkService: User did not give confirmation");
                return false;
            }

            Logger.i("LinkService: User gave confirmation");
            return confirmation == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Each round first asks the callback, with false, whether to continue. It then fetches
        /// fresh user data and checks the item's service on a background thread. If the service is
        /// found and linked, it calls the callback with true and stops. If the service is not
        /// linked, it waits the configured polling interval and recurses. If the profile has no
        /// services or the request fails, it recurses at once without waiting.
        /// </summary>
        public static async Task PollServicesUntilLinkedForItem(GalsatecLinkServiceItem itemToCheck, ShouldContinuePollingCallback pollCallback)
        {
            // A null callback yields false, so polling without a callback ends here before any
            // request is made.
            var shouldContinue = pollCallback?.Invoke(false) ?? false;
            if (!shouldContinue)
            {
                Logger.i($"LinkService[POLL]: Polling services terminated for '{itemToCheck.ServiceId}'");
                return;
            }

            Logger.i($"LinkService[POLL]: Retrieving services to check '{itemToCheck.ServiceId}'");
            await GalsatecClient.GetUserData(true, (GalsatecUserProfile userProfile) =>
            {
                ThreadUtils.RunActionInBackground(async () =>
                {
                    if (userProfile.Services == null)
                    {
                        Logger.w($"LinkService[POLL]: Failed to poll server (no services in user profile)");
                        await PollServicesUntilLinkedForItem(itemToCheck, pollCallback);
                        return;
                    }

                    var foundSuccess = CheckForSuccessInServices(userProfile.Services, itemToCheck);
                    if (!foundSuccess)
                    {
                        await Task.Delay(SystemSettings.LinkService.Polling.TimeSpan);
                        await PollServicesUntilLinkedForItem(itemToCheck, pollCallback);
                        return;
                    }
                    Logger.i($"LinkService[POLL]: Linked successfully '{itemToCheck.ServiceId}'");
                    pollCallback?.Invoke(true);
                });

            }, async (error) => {
                Logger.w($"LinkService[POLL]: Failed to poll server. Reason: {error.Reason}");
                await PollServicesUntilLinkedForItem(itemToCheck, pollCallback);
            });
        }

        /// <summary>
        /// Only the first service whose ServiceId equals the item's, using a case-sensitive string
        /// comparison, decides the result. A null list or no match counts as not linked.
        /// </summary>
        private static bool CheckForSuccessInServices(List<Galsatec.Models.WelriNia> services, GalsatecLinkServiceItem itemToCheck)
        {
            if (services != null)
            {
                foreach (var service in services)
                {
                    if (service.ServiceId == itemToCheck.ServiceId)
                    {
                        Logger.i($"LinkService[POLL]: Checking '{service.ServiceId}' - linked={service.IsLinked}");
                        return service.IsLinked;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lowercases the id before looking it up, so "ABC" is checked as "abc" against the
        /// configured ServiceIds. A null id returns false.
        /// </summary>
        public static bool ShouldPollServicesForSuccessForServiceId(string serviceId)
        {
            return serviceId != null && SystemSettings.LinkService.Polling.ServiceIds.Contains(serviceId.ToLower());
        }
    }
}
