using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Managers.Cache;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.UI.Mash;
using Galsatec.Utils;
using Microsoft.Extensions.Primitives;

namespace Galsatec.Managers.MaSH
{
    #region MashletsManager

    /// <summary>
    /// Runs scripts, streams their progress, and acts on their final results.
    /// </summary>
    internal class MashletsManager
    {
        #region Public functions
        /// <summary>
        /// Every action is dispatched on the UI thread. Navigation moves back to the background
        /// because it may wait on a network token request.
        /// </summary>
        public static void ShowResult(MashletResult result, string fileName)
        {
            //
            // Show the result in the user interface
            //
            ThreadUtils.RunActionOnUIThread(() =>
            {
                switch (result.Action)
                {
                    case MashletAction.None:
                        // Show the result of the background-only script
                        new MashletResultWindow(result, fileName).ShowWindow();
                        break;

                    case MashletAction.Alert:
                        // Alert the user with the value
                        new MashletResultWindow(result, fileName).ShowWindow();
                        break;

                    case MashletAction.Navigate:
                        // Navigate the OS to the address being returned by the script
                        ThreadUtils.RunActionInBackground(async () =>
                        {
                            await NavigateToResult(result);
                        });

                        break;

                    case MashletAction.File:
                        // Native: Show the file that was returned in Explorer
                        ProcessFileActionResult(result);
                        break;

                    case MashletAction.Download:
                        // Open the file that was returned in its default app
                        ProcessFileActionResult(result);
                        break;

                    case MashletAction.Error:
                        // Cancelled results fall through the switch and show nothing.
                        ShowError("The script completed with an error.");
                        break;
                }
            });
        }

        /// <summary>
        /// Parse and network failures reach the caller only through completion. Exceptions thrown
        /// by the call itself are logged and swallowed, so completion is never invoked in that
        /// case.
        /// </summary>
        public static async Task ExecuteMashlet(
            GalsatecCancelToken cancelToken,
            Mashlet mashlet,
            List<MashletInput> inputAnswers,
            GalsatecFile file,
            GalsatecShare share,
            Func<string, bool, Task> progressUpdate,
            Func<MashletResult, Task> completion)
        {
            try
            {
                await GalsatecClient.ExecuteMashletAsync(
                    cancelToken,
                    mashlet,
                    inputAnswers,
                    share,
                    file,
                    chunk =>
                    {
                        // Each chunk is handled as a separate background task. Progress updates
                        // and completion are therefore not guaranteed to arrive in chunk order.
                        ThreadUtils.RunActionInBackground(async () =>
                        {
                            await ProcessChunkForMashlet(mashlet, chunk, progressUpdate, completion);
                        });
                    },
                    response =>
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            Logger.w($"Mash[EXEC] Script #{mashlet.Script} Completed. Status: {response.StatusCode}");
                        }
                    },
                    error =>
                    {
                        //
                        // Ignore OperationCanceled exceptions as this is just the user sensibly
                        // hitting the cancel button before the script is completed.
                        //
                        if (error.Exception is OperationCanceledException)
                        {
                            // Completion is not awaited here, so it runs fire-and-forget.
                            completion.Invoke(MashletResult.CancelledOperation(mashlet));
                            return;
                        }

                        Logger.w($"Mash[EXEC] Script #{mashlet.Script} Failed with error: {error.Reason}");
                        completion.Invoke(MashletResult.ErrorResult(mashlet, error.Reason));
                    });
            }
            catch (Exception e)
            {
                Logger.w($"Mash[EXEC] Script #{mashlet.Script} completed with error. Reason: {e}");
            }
        }

        /// <summary>
        /// Profile scripts are added before share scripts, and that order is kept in the result. A
        /// script in both lists appears twice.
        /// </summary>
        public static List<Mashlet> MashletsForFile(GalsatecFile file, GalsatecShare share)
        {
            //
            // Create an array holding all mashlets (share + profile), then evalute
            // which ones can be executed against the file that was selected.
            //
            List<Mashlet> allMashlets = new List<Mashlet>();
            if (LoginManager.UserProfile?.Mashlets?.Count > 0)
            {
                allMashlets.AddRange(LoginManager.UserProfile.Mashlets);
            }

            if (share?.Mashlets != null && share.Mashlets.Count > 0)
            {
                allMashlets.AddRange(share.Mashlets);
            }

            List<Mashlet> eligibleMashlets = new List<Mashlet>();
            foreach (Mashlet mashlet in allMashlets)
            {
                if (!mashlet.IsExecutableForFile(file))
                    continue;

                eligibleMashlets.Add(mashlet);
            }

            return eligibleMashlets;
        }

        public static string ContextMenuAQS()
        {
            return MashletAQS.ContextMenuAQS();
        }

        public static async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            // Dump MaSH data to the Support Bundle
            await streamWriter.WriteLineAsync("Mashlets:");
            await WriteInfoToSupportBundleStream(streamWriter, "User Profile", LoginManager.UserProfile?.Mashlets);
            foreach (GalsatecShare share in FileSystemManager.MountedShares)
            {
                await WriteInfoToSupportBundleStream(streamWriter, $"Share #{share.ShareId} ({share.Name})", share.Mashlets);
            }

            await streamWriter.WriteLineAsync();
            await streamWriter.WriteLineAsync("AQS:\n" + ContextMenuAQS());
        }

        private static async Task WriteInfoToSupportBundleStream(
            StreamWriter streamWriter,
            string title,
            List<Mashlet> mashlets)
        {
            var count = mashlets?.Count ?? 0;
            // An empty or null list prints "none" instead of 0.
            await streamWriter.WriteLineAsync($"  - {title} (Count: {(count > 0 ? count.ToString() : "none")})");
            if (mashlets != null && mashlets.Count > 0)
            {
                // Scripts are sorted by Script so the bundle output is stable between runs.
                var orderedMashlets = mashlets.OrderBy(m => m.Script).ToList();
                foreach (var mashlet in orderedMashlets)
                {
                    await streamWriter.WriteLineAsync($"    â€¢ Script: #{mashlet.Script}");
                    await streamWriter.WriteLineAsync($"      - Id: #{mashlet.Id}");
                    await streamWriter.WriteLineAsync($"      - Description: {mashlet.ScriptDescription ?? "None"}");
                    if (mashlet.FileTypeComponents != null && mashlet.FileTypeComponents.Count > 0)
                    {
                        string buffer = String.Join(",", mashlet.FileTypeComponents);
                        await streamWriter.WriteLineAsync($"      - File Types:  {buffer}");
                    }
                }
            }
        }

        /// <summary>
        /// Only chunks that start with an exact, whitespace-free "complete" or "running" prefix are
        /// acted on. Any other chunk, such as "/SYSTEM/ERROR", is silently dropped.
        /// </summary>
        private static async Task ProcessChunkForMashlet(
            Mashlet mashlet,
            string chunk,
            Func<string, bool, Task> progressUpdate,
            Func<MashletResult, Task> completion)
        {
            //
            // Server side codes:
            // - "/SYSTEM/ERROR" - Failed to execute the mashlet, authenticate user or authorise mashlet
            // - "value=running"  - Mashlet is currently running
            // - "value=success" - Execution completed
            // - "value=cancelled" - Execution was Cancelled
            //
            if (chunk.StartsWith("{\"value\":\"complete\"")) // No space as JSON
            {
                var parsedResult = MashletResult.ParseResultForMashlet(mashlet, chunk);

                //
                // Log an complete result to the status file immediately.
                //
                if (parsedResult != null)
                {
                    // A null result would skip the progress line but still be passed to
                    // completion.
                    if (parsedResult.Action == MashletAction.Error)
                    {
                        await progressUpdate.Invoke($"\n*** {Strings.ERROR_GENERIC} ***", true);
                    }
                    else
                    {
                        await progressUpdate.Invoke($"\n{Strings.SUCCESS}", true);
                    }
                }

                await completion.Invoke(parsedResult);
                return;
            }


            if (chunk.StartsWith("[{\"value\":\"running\""))
            {
                //
                // Clean some log entries that are creating invalid JSON as it arrives (element
                // ending in a comma). If the last character in the pattern '...true },]' is
                // a comma then replace it with a ']'
                //
                
                chunk = Regex.Replace(chunk, ",\\s*\\]$", "]");

                //
                // Scripts return chunk-encoded JSON items in the format expected
                // by the API (the API Server is designed do this whilst periodically
                // executing a mashlet as each script can take a while to run).
                // 
                // In the 'running' state the output is encapsulated in an array and can contain 
                // more than one item (depending on how quickly we could process them up to this
                // point) e.g. [ {"value":"running", "output":"..."}, {"value":"running", "output"="..."}, ...]
                //
                // Do a best-endeavours array parse
                //
                await ProcessRunningChunk(mashlet, chunk, progressUpdate);
            }
        }

        /// <summary>
        /// Parse failures are only logged. A bad chunk loses its progress lines but never ends the
        /// run.
        /// </summary>
        private static async Task ProcessRunningChunk(
            Mashlet mashlet,
            string chunk,
            Func<string, bool, Task> progressUpdate)
        {
            try
            {
                // Best-endeavours array parse
                var list = JSONUtils.ListOfDictionariesForString(chunk);
                if (list == null)
                {
                    Logger.w($"Mash[CHUNK] Script #{mashlet.Script} Cannot parse json\n{chunk}");
                    return;
                }

                //
                // Now process the list items and update the user interface
                //
                foreach (var dict in list)
                {
                    var output = DictUtils.GetString(dict, "output");
                    if (output != null)
                    {
                        //
                        // If this 'running' item contains a status object then feed that
                        // into the status/progress bar controller.
                        //
                        if (output.Contains("\"data\":"))
                        {
                            var json = JSONUtils.DictionaryForJSONOrNull(output, false);
                            if (json != null)
                            {
                                var data = DictUtils.GetDictionary(json, "data");
                                if (data != null)
                                {
                                    var status = DictUtils.GetString(data, "value");
                                    if (status != null)
                                    {
                                        Logger.i($"Mash[CHUNK] Script #{mashlet.Script} Status:\n{status}");
                                        await progressUpdate.Invoke(status, true);
                                        // A status line goes only to the progress bar (flag true)
                                        // and is not repeated in the log window.
                                        continue;
                                    }
                                }
                            }
                        }

                        //
                        // Show in the log window (on-screen) but continue to wait for more chunks
                        //
                        output = output.TrimEnd('\n');
                        Logger.i("MASH: " + output);
                        await progressUpdate.Invoke(output, false);
                    }
                    else
                    {
                        Logger.w($"Mash[CHUNK] Script #{mashlet.Script} Ignoring:\n{dict}");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.w($"Mash[CHUNK] Script #{mashlet.Script} Failed to parse json\n{chunk}\nReason: {e}");
            }
        }

        /// <summary>
        /// Internal addresses open through a redirect that carries a token. The token is masked
        /// before logging.
        /// </summary>
        private static async Task NavigateToResult(MashletResult result)
        {
            //
            // Navigate to the result URL. If it's an external destination then simply
            // open the URL in the user's preferred browser. If it is a Galsatec-specific
            // destination, then obtain a auth cookie and provide the weblink.
            //
            var navigationLocation = result.NavigationAddress;
            if (navigationLocation == null)
            {
                ShowError("Failed to navigate to an empty url");
                return;
            }

            Logger.i("Mashlet[RESULT] Navigating to appliance URL '" + navigationLocation + "'");
            if (result.IsExternalUrl)
            {
                // It's an external web page
                UIUtils.OpenBrowser(null, navigationLocation);
            }
            else
            {
                // An internal mashlet app that we need to auth against
                var postData = new PostData();
                // The token lifetime is taken from the network search time-to-live setting, in
                // minutes.
                postData.Add("ttl", $"{SystemSettings.Search.Network.TimeToLiveInMinutes}");

                await GalsatecClient.WebRedirectWithAuthTokenForUrl(
                    navigationLocation,
                    postData,
                    redirectUri =>
                    {
                        var sensitive = StringUtils.SensitiseURL(redirectUri, ["token"]);
                        Logger.i("Mashlet[RESULT] Opening '" + sensitive + "'");
                        //
                        // Open the client's browser (in the foreground if possible).
                        //
                        ThreadUtils.RunActionOnUIThread(() =>
                        {
                            UIUtils.OpenBrowser(null, redirectUri);
                        });
                    },
                    error =>
                    {
                        ShowError($"Failed to navigate to '{result.NavigationAddress}' ({error.Reason})");
                    });
            }
        }

        private static void ProcessFileActionResult(MashletResult result)
        {
            string filePath = result.ActionFile?.FullPath;
            try
            {
                // A missing share or file goes through the same catch as a failed open, so the
                // user always gets one alert naming the item.
                if (result.ActionShare == null || filePath == null)
                {
                    throw new FileNotFoundException("Null share/file");
                }

                if (result.Action == MashletAction.File)
                {
                    if (!FileSystemUtils.ShowFileInDirectory(result.ActionShare, filePath))
                    {
                        throw new Exception("Failed to show file");
                    }
                }
                else if (result.Action == MashletAction.Download)
                {
                    if (!FileSystemUtils.OpenFile(result.ActionShare, filePath))
                    {
                        throw new Exception("Failed to open file");
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid action");
                }
            }
            catch (Exception e)
            {
                // The user sees the localised message. The exception detail goes only to the log.
                var message = LocaliseManager.LocaliseUsingKeyValue(Strings.FAILED_TO_OPEN_ITEM, "item", filePath ?? "Unknown");
                ShowError($"Failed to open file '{result.ActionFile?.Name}'. Error: {e.Message}", message);
            }
        }

        /// <summary>
        /// Logging happens right away. The alert is queued on the UI thread, and it uses the
        /// generic error text when no message is given.
        /// </summary>
        private static void ShowError(string logMessage, string message = null)
        {
            Logger.e("Mashlet[RESULT] An Error occurred. Reason:\n" + logMessage);
            ThreadUtils.RunActionOnUIThread(() =>
            {
                UIUtils.Alert(null, title: "Galsatec", message: message ?? Strings.ERROR_GENERIC);
            });
        }

        #endregion

    }

    #endregion
}
