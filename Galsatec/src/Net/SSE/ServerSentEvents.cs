/*
 * Keeps one long-lived server-sent events connection open, reconnects with exponential backoff,
 * and passes processed events to subscribers. SignedIn calls ConnectToServer, which waits out a
 * backoff on a background task and then calls Connect. Connect opens the stream, runs ReadEvents
 * on another background task, and stays in MonitorConnection until the stream stalls, a disconnect
 * is requested or the read fails. Status is the state all of these read and write, and its setter
 * refreshes the tray icon and shows a notification on each change. Retries drives the backoff and
 * is reset on each successful connection. ReadEvents splits the text stream at blank lines into
 * SSEItems, stores their ids and raises EventReceived for the items SSEProcessor accepts.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using Galsatec.Logging;
using Galsatec.Utils;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Managers.Power;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Startup;
using Galsatec.Net.Client;

namespace Galsatec.Net.SSE {
    internal class ServerSentEvents {
        
        //
        // Notifications
        //

        public static event ServerSentEventReceived? EventReceived;
        
        //
        // Status
        //
        
        public static ServerSentEventsStatus Status {
            get {
                // A disabled profile is reported as Disabled whatever the connection is doing. The
                // stored _Status keeps tracking the real connection state.
                return Disabled ? ServerSentEventsStatus.Disabled : _Status;
            }
            private set {
                // The setter compares with _Status, not Status, so changes are still recorded and
                // announced while the getter reports Disabled. Setting the same value twice does
                // nothing.
                if(value != _Status) {
                    _Status = value;
                    Logger.i($"SSE[STATUS] {value}");
                    NotificationManager.RefreshIcon();
                    UpdateUIWithStatus(value);
                }
            }
        }
        
        /// <summary>
        /// When no profile is signed in, events count as disabled.
        /// </summary>
        private static bool Disabled => !(LoginManager.UserProfile?.UseServerSentEvents ?? false);
        
        private static ServerSentEventsStatus _Status = ServerSentEventsStatus.Disconnected;
        
        /// <summary>
        /// Disabled has no colour, which makes AddIndicatorToIcon return the icon unchanged. Every
        /// status not listed, such as Failed or Stalled, shows red.
        /// </summary>
        private static Color? ColorForStatus => Status switch {
            ServerSentEventsStatus.Connecting   => SystemSettings.ServerSentEvents.IconColour.Amber,
            ServerSentEventsStatus.Connected    => SystemSettings.ServerSentEvents.IconColour.Green,
            ServerSentEventsStatus.Disabled     => null,
            _                                   => SystemSettings.ServerSentEvents.IconColour.Red,
        };

        /// <summary>
        /// Example: Connecting with Retries at 2 shows the connecting text followed by the retry
        /// label and #2 in brackets.
        /// </summary>
        private static string TextForStatus => Status switch {
            ServerSentEventsStatus.Connecting   => Retries > 0 ? $"{Strings.CONNECTING} ({Strings.RETRY}: #{Retries})" : Strings.CONNECTING,
            ServerSentEventsStatus.Connected    => Strings.CONNECTED,
            ServerSentEventsStatus.Disabled     => Strings.DISABLED,
            _                                   => Strings.DISCONNECTED,
        };
        
        //
        // Events
        //

        public static void SignedIn() {
            // SSEProcessor is told first. A connection is started only from Disconnected, so
            // signing in again while connecting or connected does not open a second stream.
            SSEProcessor.SignedIn();
            if(Status == ServerSentEventsStatus.Disconnected) {
                if(Disabled) {
                    UpdateUIWithStatus(ServerSentEventsStatus.Disabled);
                }
                else {
                    Retries = 0;
                    ConnectToServer(false);
                }
            }
        }
        
        public static void SignedOut() {
            // The stored event id is cleared on every sign-out, even when no connection is open.
            Configuration.LastSSEEventID = string.Empty;
            // Only a connected stream is asked to close. MonitorConnection sees DisconnectPending
            // within about a second and disposes the stream, and the reader task then sets
            // Disconnected.
            if(Status == ServerSentEventsStatus.Connected) {
                Status = ServerSentEventsStatus.DisconnectPending;
            }
        }
        
        /// <summary>
        /// Draws a status dot with a black outline in the top-right corner of a copy of the icon.
        /// Example: a 32-pixel-wide icon gives a diameter of 12 (32 / 2.5 = 12.8, truncated) at x =
        /// 32 - 12 - 1 = 19, y = 0.
        /// </summary>
        public static Icon? AddIndicatorToIcon(Icon icon) {
            Color? colour = ColorForStatus;
            if(colour == null) { return icon; }
            try {
                Bitmap bitmap = icon.ToBitmap();
                Bitmap newBitmap = new Bitmap(bitmap.Width, bitmap.Height);
                int borderWidth = 1;
                int circleDiameter = (int)(bitmap.Width / 2.5);
                int x = bitmap.Width - circleDiameter - borderWidth;
                int y = 0;
                using(Graphics g = Graphics.FromImage(newBitmap)) {
                    g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    using(SolidBrush brush = new SolidBrush(colour.Value)) {
                        g.FillEllipse(brush, x, y, circleDiameter, circleDiameter);
                    }
                    using(Pen pen = new Pen(Color.Black, borderWidth)) {
                        g.DrawEllipse(pen, x, y, circleDiameter, circleDiameter);
                    }
                }
                // The new Icon wraps the HICON handle created from newBitmap, so both bitmaps can
                // be disposed afterwards. Any drawing failure returns the original icon.
                Icon replacementIcon = Icon.FromHandle(newBitmap.GetHicon());
                bitmap.Dispose();
                newBitmap.Dispose();
                return replacementIcon;
            }
            catch(Exception e) {
                Logger.w($"Failed to draw SSE status on icon. Reason: {e.Message}");
                return icon;
            }
        }

        //
        // Implementation
        //

        private static int Retries = 0;
        private static DateTime TimeSessionStartedConnecting { get; set; } = DateTime.MinValue;
        private static DateTime TimeLastEventReceived { get; set; } = DateTime.MinValue;
        
        /// <summary>
        /// Returns TimeSpan.MinValue while disconnected, or before the current attempt has reached
        /// Connect. Otherwise it is the time since Connect was entered. This value is passed to
        /// SSEProcessor with every item.
        /// </summary>
        private static TimeSpan TimeSpanConnected {
            get {
                if(Status == ServerSentEventsStatus.Disconnected) { return TimeSpan.MinValue; }
                DateTime sessionStarted = TimeSessionStartedConnecting;
                if(sessionStarted == DateTime.MinValue) { return TimeSpan.MinValue; }
                return DateTime.Now.Subtract(sessionStarted);
            }
        }
        
        /// <summary>
        /// Uses the same MinValue sentinel as TimeSpanConnected. MinValue never exceeds the
        /// 70-second limit in MonitorConnection, so it never triggers a restart.
        /// </summary>
        private static TimeSpan TimeSpanSinceLastEventReceived {
            get {
                if(Status == ServerSentEventsStatus.Disconnected) { return TimeSpan.MinValue; }
                DateTime lastEvent = TimeLastEventReceived;
                if(lastEvent == DateTime.MinValue) { return TimeSpan.MinValue; }
                return DateTime.Now.Subtract(lastEvent);
            }
        }

        /// <summary>
        /// retryDueToSystemSuspended is true only when this method is re-entered after the delay
        /// found the system asleep. In that case the attempt is abandoned if the status has
        /// meanwhile moved away from Connecting.
        /// </summary>
        private static void ConnectToServer(bool retryDueToSystemSuspended = false) {
            if(retryDueToSystemSuspended && Status != ServerSentEventsStatus.Connecting) {
                Logger.w($"SSE[CONNECT] Bailing out - no longer connecting (status={Status})");
                return;
            }
            Status = ServerSentEventsStatus.Connecting;
            // Reset so that TimeSpanConnected reports MinValue until the new attempt actually
            // calls Connect.
            TimeSessionStartedConnecting = DateTime.MinValue;
            ThreadUtils.RunActionInBackground(async () => {
                // 1. Wait
                TimeSpan backoff = CalculateBackoff();
                Logger.w($"SSE[CONNECT] Connecting in {(int)backoff.TotalSeconds} seconds (retries={Retries})");
                await Task.Delay(backoff);

                // 2. Connect
                if(SystemPowerMonitor.SystemSleeping) {
                    ConnectToServer(true);
                }
                else if(Status != ServerSentEventsStatus.Connecting) {
                    Logger.w($"SSE[CONNECT] Bailing out - status changed (status={Status})");
                }
                else {
                    TimeSessionStartedConnecting = DateTime.Now;
                    await Connect();
                }
            });
        }
        
        /// <summary>
        /// Any exception from opening the stream or from monitoring marks the attempt Failed,
        /// increments Retries and schedules another attempt. The using blocks keep the reader and
        /// the stream open until MonitorConnection returns; disposing them then ends the read task
        /// as well.
        /// </summary>
        private static async Task Connect() {
            try {
                using(Stream? readStream = await GalsatecClient.GetReadStreamForSSE()) {
                    using(StreamReader reader = new StreamReader(readStream!, Encoding.UTF8)) {
                        // Reading runs on its own background task so this method can stay in
                        // MonitorConnection. Connected and the Retries reset take effect only once
                        // the stream has been opened.
                        ThreadUtils.RunActionInBackground(async () => {
                            Status = ServerSentEventsStatus.Connected;
                            Retries = 0;
                            // This will return once the connection has ended
                            await ReadEvents(reader);
                            // Ending the read because of a requested disconnect counts as a clean
                            // stop. An end after the monitor restarted a stalled stream is left to
                            // that restart. Any other end counts as a failure, which the monitor
                            // loop then retries.
                            if(Status == ServerSentEventsStatus.Connected || Status == ServerSentEventsStatus.Failed) {
                                Logger.w("SSE[CONNECT] Connection terminated");
                                Status = ServerSentEventsStatus.Failed;
                            }
                            else if(Status == ServerSentEventsStatus.DisconnectPending) {
                                Status = ServerSentEventsStatus.Disconnected;
                            }
                        });
                        await MonitorConnection(readStream!);
                    }
                }
            }
            catch(Exception e) {
                Logger.e($"SSE[CONNECT] Failed. Reason: {e.Message}");
                Status = ServerSentEventsStatus.Failed;
                Retries++;
                ConnectToServer(false);
            }
        }
        
        /// <summary>
        /// TimeLastEventReceived is set at the start, so the stall timer counts from the
        /// connection. It is refreshed for every complete event, comments included, which keeps a
        /// quiet but live stream from being restarted.
        /// </summary>
        private static async Task ReadEvents(StreamReader reader) {
            try {
                // The buffer length comes from BytesForMB(1), but it is used as a count of chars.
                char[] buffer = new char[LongExtensions.BytesForMB(1L)];
                int bytesRead;
                TimeLastEventReceived = DateTime.Now;

                string eventStream = string.Empty;
                while((bytesRead = await reader.ReadAsync(buffer, 0, buffer.Length)) != 0) {
                    // Text accumulates until a blank line ("\n\n") completes an event, and any
                    // partial event stays in eventStream for the next read. Example: reading "id:
                    // 1\n\nid: 2" yields the event "id: 1" and keeps "id: 2".
                    eventStream += new string(buffer, 0, bytesRead);
                    int index;
                    while((index = eventStream.IndexOf("\n\n")) != -1) {
                        string rawEvent = eventStream.Substring(0, index);
                        eventStream = eventStream.Substring(index + "\n\n".Length);
                        TimeLastEventReceived = DateTime.Now;
                        SSEItem item = new SSEItem(rawEvent);
                        if(item.HasEventID) {
                            // The id is saved as soon as the event is parsed, before SSEProcessor
                            // sees the item.
                            Configuration.LastSSEEventID = item.EventID;
                        }
                        // Comments are never passed to SSEProcessor. EventReceived is raised only
                        // for items for which ProcessItem returns true.
                        if(item.EventType != SSEItemType.Comment && SSEProcessor.ProcessItem(item, TimeSpanConnected)) {
                            RaiseServerEventReceived(item);
                        }
                    }
                }
            }
            catch(Exception e) {
                // Errors caused by closing the stream during a requested disconnect or a stall
                // restart are expected, so they are not marked as failures.
                if(Status == ServerSentEventsStatus.Connected) {
                    // Any exception, including one thrown while building an SSEItem, ends the read
                    // loop. The reader task in Connect then decides the final status.
                    Status = ServerSentEventsStatus.Failed;
                    Logger.e($"SSE[READ] Failed. Reason: {e.Message}");
                }
            }
        }
        
        private static void RaiseServerEventReceived(SSEItem item) {
            // Each item is raised on a background action of its own, not on the reading task. The
            // null check is repeated inside because handlers can be removed in between.
            if(EventReceived != null) {
                ThreadUtils.RunActionInBackground(() => {
                    EventReceived?.Invoke(item);
                });
            }
        }

        private static TimeSpan CalculateBackoff() {
            // Example: with a 2-second default and Retries at 3, 2 × 2^3 = 16 seconds. The drift
            // factor, between 0.75 and 1.25, turns that into 12 to 20 seconds, and the result is
            // capped at the Max setting.
            double seconds = SystemSettings.ServerSentEvents.Backoff.Default.TotalSeconds * Math.Pow(2, Retries);
            // Randomize the backoff to avoid clients from retrying at the exact same time
            double drift = Random.Shared.NextDouble() * 0.5 + 0.75;
            double wait = seconds * drift;
            return TimeSpan.FromSeconds(Math.Min(SystemSettings.ServerSentEvents.Backoff.Max.TotalSeconds, wait));
        }

        /// <summary>
        /// Checks once a second. More than 70 seconds since the last event marks the stream
        /// Stalled, disposes it to end the pending read, and starts a new attempt.
        /// DisconnectPending disposes the stream and stops without reconnecting. Failed, set by the
        /// reader, ends the loop and schedules a retry.
        /// </summary>
        private static async Task MonitorConnection(Stream connectionStream) {
            do {
                await Task.Delay(TimeSpan.FromSeconds(1));
                TimeSpan sinceLastEvent = TimeSpanSinceLastEventReceived;
                if(sinceLastEvent > TimeSpan.FromSeconds(70)) {
                    Status = ServerSentEventsStatus.Stalled;
                    Logger.i($"SSE[MONITOR] No data received for {(int)sinceLastEvent.TotalSeconds} seconds - restarting");
                    // Disposing the stream ends the blocked ReadAsync. Because the status is
                    // already Stalled, or Connecting once ConnectToServer runs, the reader task
                    // leaves the status alone.
                    connectionStream?.Dispose();
                    Retries++;
                    ConnectToServer(false);
                    return;
                }
                else if(Status == ServerSentEventsStatus.DisconnectPending) {
                    Logger.i($"SSE[MONITOR] Disconnect Pending - closing connection");
                    connectionStream?.Dispose();
                    return;
                }
            } while(Status != ServerSentEventsStatus.Failed);
            Logger.i($"SSE[MONITOR] Connection failed - retrying");
            Retries++;
            ConnectToServer(false);
        }
        
        private static void UpdateUIWithStatus(ServerSentEventsStatus status) {
            // The text is built from the current Status through TextForStatus, not from the status
            // argument.
            string text = TextForStatus;
            NotificationManager.ShowSilentInfo($"{Strings.EVENTS}: {text}");
        }

    }
}
