/*
 * Applies server-sent events to the local file system cache. ProcessItem drops events requested by
 * this device, looks up a handler by event type and queues it behind the previous one on a
 * background thread. File handlers map the server path to a local one, add or remove the cache
 * entry, then report the parent directory as changed. Ping events only record when they arrived,
 * and SignedIn clears that time so the next ping is logged as the first one.
 */
using Galsatec.Logging;
using Galsatec.Managers.Notifications;
using Galsatec.Settings;
using static Galsatec.Managers.Cache.FileSystemCache;
using static Galsatec.Utils.NativeMethods;
using static Galsatec.Utils.ThreadUtils;
using static Galsatec.Utils.TimespanExtensions;

namespace Galsatec.Net.SSE
{
    internal class SSEProcessor
    {
        /// <summary>
        /// Returns TimeSpan.MinValue while no ping has been recorded since start or sign-in,
        /// otherwise the local-clock time since the last one. The first ping after sign-in
        /// therefore logs the sentinel rather than a huge gap.
        /// </summary>
        private static System.TimeSpan TimeSpanSinceLastPingReceived => TimeLastPingReceived switch
        {
            System.DateTime when TimeLastPingReceived == System.DateTime.MinValue => System.TimeSpan.MinValue,
            System.DateTime => System.DateTime.Now.Subtract(TimeLastPingReceived),
        };

        private static System.DateTime TimeLastPingReceived { get; set; } = System.DateTime.MinValue;

        /// <summary>
        /// Guards the read-and-replace of LastProcessorTask, so two events arriving at once cannot
        /// both chain onto the same task and then run side by side.
        /// </summary>
        private static readonly object ProcessorQueueLock = new();
        /// <summary>
        /// Tail of the handler chain; it starts completed so the first event runs at once.
        /// </summary>
        private static System.Threading.Tasks.Task LastProcessorTask = System.Threading.Tasks.Task.CompletedTask;

        private delegate void Processor(SSEItem item, System.TimeSpan timeConnected);
        /// <summary>
        /// Invalid and Comment map to empty handlers so they count as recognised: ProcessItem
        /// returns true for them and does not log them as unrecognised.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<SSEItemType, Processor> Processors = new()
        {
            { SSEItemType.Invalid, ProcessInvalid },
            { SSEItemType.Comment, ProcessComment },
            { SSEItemType.Ping, ProcessPing },
            { SSEItemType.Move, ProcessMove },
            { SSEItemType.Copy, ProcessCopy },
            { SSEItemType.Delete, ProcessDelete },
            { SSEItemType.Upload, ProcessUpload },
            { SSEItemType.CreateFolder, ProcessCreateFolder },
            { SSEItemType.FieldsUpdate, ProcessFieldsUpdate },
            { SSEItemType.Notification, ProcessNotification }
        };

        public static void SignedIn()
        {
            TimeLastPingReceived = System.DateTime.MinValue;
        }

        public static bool ProcessItem(SSEItem item, System.TimeSpan timeConnected)
        {
            // Events whose RequestedBy equals this device's ID return false without running a
            // handler, the same result as an unknown type.
            if (string.Equals(item.RequestedBy, Configuration.DeviceID()))
            {
                return false;
            }

            if (Processors.TryGetValue(item.EventType, out Processor processor))
            {
                // Handlers run on a background thread and are not awaited, but each one starts only
                // after the previous one, so events are applied one at a time and in order. A true
                // return only means the event was dispatched, not applied.
                lock (ProcessorQueueLock)
                {
                    // ContinueWith with default options runs whether the previous handler
                    // finished, failed or was cancelled, so one failing handler does not stop the
                    // ones after it.
                    LastProcessorTask = LastProcessorTask.ContinueWith(_ => { processor?.Invoke(item, timeConnected); }, System.Threading.Tasks.TaskScheduler.Default);
                }
                return true;
            }
            else
            {
                Logger.w($"SSE[EVENT] Unrecognised event[{item.EventID}] {item.Event}");
                return false;
            }
        }

        private static void ProcessInvalid(SSEItem item, System.TimeSpan timeConnected)
        {
        }

        private static void ProcessComment(SSEItem item, System.TimeSpan timeConnected)
        {
        }

        private static void ProcessPing(SSEItem item, System.TimeSpan timeConnected)
        {
            Logger.i($"SSE[EVENT] Ping (Connected:{timeConnected.DebugAgo()}, last ping: {TimeSpanSinceLastPingReceived.DebugAgo()})");
            // Updated after logging so the message shows the gap since the previous ping.
            TimeLastPingReceived = System.DateTime.Now;
        }

        private static void ProcessMove(SSEItem item, System.TimeSpan timeConnected)
        {
            // Both paths are checked before anything changes, so a move with a missing path is
            // skipped entirely rather than half applied.
            if (item.InitialFile?.ItemFullLocalPath == null || item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] Move Failed (Null paths)");
                return;
            }

            Logger.i($"SSE[EVENT-{item.EventID}] Move:\n{item.InitialFile.ItemFullLocalPath} -> {item.File.ItemFullLocalPath}");
            DeleteFile(item.InitialFile);
            AddFile(item.File);
        }

        private static void ProcessCopy(SSEItem item, System.TimeSpan timeConnected)
        {
            if (item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] Copy Failed (Null path)");
                return;
            }

            Logger.i($"SSE[EVENT-{item.EventID}] Copy: {item.File.ItemFullLocalPath}");
            AddFile(item.File);
        }

        private static void ProcessDelete(SSEItem item, System.TimeSpan timeConnected)
        {
            if (item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] Delete Failed (Null path)");
                return;
            }

            Logger.i($"SSE[EVENT-{item.EventID}] Delete: {item.File.ItemFullLocalPath}");
            DeleteFile(item.File);
        }

        private static void ProcessUpload(SSEItem item, System.TimeSpan timeConnected)
        {
            if (item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] Upload Failed (Null path)");
                return;
            }

            Logger.i($"SSE[EVENT-{item.EventID}] Upload: {item.File.ItemFullLocalPath}");
            // Removing first lets the new metadata replace whatever entry the cache holds for that
            // path.
            DeleteFile(item.File);
            AddFile(item.File);
        }

        private static void ProcessCreateFolder(SSEItem item, System.TimeSpan timeConnected)
        {
            if (item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] Create Folder Failed (Null path)");
                return;
            }

            Logger.i($"SSE[EVENT-{item.EventID}] CreateFolder: {item.File.ItemFullLocalPath}");
            AddFile(item.File);
        }

        private static void ProcessFieldsUpdate(SSEItem item, System.TimeSpan timeConnected)
        {
            if (item.File?.ItemFullLocalPath == null)
            {
                Logger.w($"SSE[EVENT-{item.EventID}] FieldsUpdate Failed (Null path)");
                return;
            }

            // Only logged; the cache is left unchanged.
            Logger.i($"SSE[EVENT-{item.EventID}] FieldsUpdate: {item.File.ItemFullLocalPath}. Extra:\n{item.UpdatedFields}");
        }

        private static void ProcessNotification(SSEItem item, System.TimeSpan timeConnected)
        {
            // A missing title falls back to a fixed title and a missing body to empty text.
            string title = item.NotificationTitle ?? "Galsatec"; ;
            string message = item.NotificationBody ?? string.Empty;
            Logger.i($"SSE[EVENT-{item.EventID}] Notification:\n  - Title: {title}\n  - Body: {message}");
            NotificationManager.ShowEvent(title, message);
        }

        private static void AddFile(Models.GalsatecFile file)
        {
            string fullLocalLocalPath = file.ItemFullLocalPath;
            if (Configuration.UseMyFiles)
            {
                // With UseMyFiles the server path is placed under the local MyFiles folder.
                // Leading separators are trimmed because Path.Combine returns the second argument
                // alone when it is rooted. For example, with a separator of '\', \Docs\a.txt
                // becomes Docs\a.txt and then <MyFilesDir>\Docs\a.txt.
                fullLocalLocalPath = fullLocalLocalPath.TrimStart(SystemSettings.FileSystem.LocalPathSeparator);
                fullLocalLocalPath = System.IO.Path.Combine(Managers.FileSystem.FileSystemManager.MyFilesDir.ItemFullLocalPath, fullLocalLocalPath);
            }

            Managers.Cache.FileSystemCache.AddFile(fullLocalLocalPath, file);
            Logger.i($"SSE[EVENT]   - Added: {fullLocalLocalPath}");

            // The notification goes to the item's parent folder, not to the item itself.
            SendChangedNotificationForDirectory(System.IO.Path.GetDirectoryName(fullLocalLocalPath), true);
        }

        private static void DeleteFile(Models.GalsatecFile file)
        {
            string fullLocalLocalPath = file.ItemFullLocalPath;
            if (Configuration.UseMyFiles)
            {
                fullLocalLocalPath = fullLocalLocalPath.TrimStart(SystemSettings.FileSystem.LocalPathSeparator);
                fullLocalLocalPath = System.IO.Path.Combine(Managers.FileSystem.FileSystemManager.MyFilesDir.ItemFullLocalPath, fullLocalLocalPath);
            }

            // Computed before the branch because the notification at the end needs it for files
            // and directories alike. For a directory it names the folder that contained it.
            string parentPath = System.IO.Path.GetDirectoryName(fullLocalLocalPath);
            if (file.IsDirectory)
            {
                // Directories are removed by their own path, so a null parent does not block them.
                DeleteDirectory(fullLocalLocalPath);
            }
            else
            {
                // A path with no parent, such as a root, cannot be removed from the cache by
                // parent and file. The method then returns without the removal log or the
                // notification.
                if (parentPath == null)
                {
                    Logger.i($"SSE[EVENT]   - Failed to remove: {fullLocalLocalPath} - (null parent path)");
                    return;
                }

                Managers.Cache.FileSystemCache.DeleteFile(parentPath, file);
            }

            Logger.i($"SSE[EVENT]   - Removed: {fullLocalLocalPath}");

            SendChangedNotificationForDirectory(parentPath, true);
        }
    }
}
