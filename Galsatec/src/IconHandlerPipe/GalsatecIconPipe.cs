/*
 * Serves overlay-icon queries from the shell icon handler over three named pipes, one each for
 * red, amber and green. Start launches a background thread per pipe, and each thread repeatedly
 * creates a server instance, waits for a client, answers line-based requests until the client goes
 * away, then disconnects and loops until Exit sets the shared flag. A file-path request is
 * resolved to a GalsatecFile and judged by that pipe's handler against the share's manager status
 * and the file's checkout state. IsRunning, the Explorer refresh throttle and ExitRequested are
 * static and shared by all three threads.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.IconHandlerPipe
{
    /// <summary>
    /// Listen for file icon requests from the shellex GalsatecIconHandler
    /// </summary>
    class GalsatecIconPipe
    {
        private static bool _isRunning = false;
        /// <summary>
        /// Reads and writes go through LockObject. It becomes true when Start launches the pipe
        /// threads, and no code here sets it back to false.
        /// </summary>
        public static bool IsRunning
        {
            get
            {
                lock (LockObject)
                {
                    return _isRunning;
                }
            }
            private set
            {
                lock (LockObject)
                {
                    _isRunning = value;
                }
            }
        }

        /// <summary>
        /// Shared by IsRunning and the Explorer refresh throttle, so both are serialised on one
        /// monitor.
        /// </summary>
        private static object LockObject { get; set; } = new object();
        /// <summary>
        /// Time of the last refresh actually performed; MinValue lets the first refresh request
        /// through.
        /// </summary>
        private static DateTime LastTimeRefreshExplorer { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Checked by every pipe loop before it creates the next server instance; set by Exit and
        /// never cleared.
        /// </summary>
        private static bool ExitRequested { get; set; }

        private enum OverlayIconType
        {
            Red,
            Amber,
            Green
        }

        /// <summary>
        /// Returns true when this pipe's overlay colour should be shown on the given path; each
        /// pipe is started with its own handler.
        /// </summary>
        private delegate bool PipeVerdictHandler(string path, OverlayIconType iconType);

        public static void Start()
        {
            // A later call does nothing while IsRunning is true; each StartPipe returns at once
            // because the server runs on a background thread.
            if (!IsRunning)
            {
                IsRunning = true;
                StartPipe(SystemSettings.IconHandler.PipeNameRed,   OverlayIconType.Red,   RedPipeHandler);
                StartPipe(SystemSettings.IconHandler.PipeNameAmber, OverlayIconType.Amber, AmberPipeHandler);
                StartPipe(SystemSettings.IconHandler.PipeNameGreen, OverlayIconType.Green, GreenPipeHandler);
            }
        }

        public static void Exit()
        {
            // Only raises the flag: a pipe loop sees it after its current connection ends, before
            // it makes the next server instance.
            ExitRequested = true;
        }

        private static void StartPipe(string pipeName, OverlayIconType iconType, PipeVerdictHandler pipeVerdictHandler)
        {
            // The server blocks in WaitForConnection, so it must not run on the caller's thread.
            ThreadUtils.RunActionInBackground(() =>
            {
                Logging.Logger.d1($"IconOverlay[{iconType}] Starting Up");
                StartNamedPipeServer(pipeName, iconType, pipeVerdictHandler);
            });
        }

        private static void StartNamedPipeServer(string pipeName, OverlayIconType iconType, PipeVerdictHandler pipeVerdictHandler)
        {
            try
            {
                // One server instance per connection: after a client finishes, the instance is
                // disconnected and disposed, and a fresh one is created.
                while (!ExitRequested)
                {
                    Logging.Logger.d1($"IconOverlay[{iconType}] Creating comms pipe");
                    using (NamedPipeServerStream server = CreateServerPipe(pipeName))
                    {
                        Logging.Logger.d1($"IconOverlay[{iconType}] Waiting for connection");
                        server.WaitForConnection();
                        Logging.Logger.d1($"IconOverlay[{iconType}] Connection Established");
                        OnConnectionEstablished(server, iconType, pipeVerdictHandler);
                        Logging.Logger.d1($"IconOverlay[{iconType}] Connection Ended");
                        server.Disconnect();
                    }
                }
                Logging.Logger.d1($"IconOverlay[{iconType}] Exiting");
            }
            catch (Exception exc)
            {
                // Any exception that reaches here, including one rethrown by CreateServerPipe,
                // ends this pipe's loop for good, while the other pipes keep running.
                Logging.Logger.w($"IconOverlay[{iconType}] Failed to start comms. Reason: {exc.Message}");
            }
        }

        private static void OnConnectionEstablished(NamedPipeServerStream server, OverlayIconType iconType, PipeVerdictHandler pipeVerdictHandler)
        {
            try
            {
                while (server.IsConnected)
                {
                    // Requests are single lines: "__GALSATEC_DRIVE__" asks for the drive letter,
                    // "__REFRESH__" asks for an Explorer refresh, anything else is a file path
                    // that gets a "1" or "0" verdict for this pipe's overlay icon.
                    StreamReader reader = new StreamReader(server, SystemSettings.IconHandler.PipeEncoding);
                    StreamWriter writer = new StreamWriter(server, SystemSettings.IconHandler.PipeEncoding);
                    // ReadLine returns null at end of stream, when the client has closed its end,
                    // and that ends this connection's loop.
                    string path = reader.ReadLine()?.Trim();
                    if (path == null)
                    {
                        break;
                    }

                    if (path.Equals("__GALSATEC_DRIVE__"))
                    {
                        writer.WriteLine(Configuration.DriveLetter);
                    }
                    else if (path.Equals("__REFRESH__"))
                    {
                        // The refresh may be skipped by the throttle, but OK is replied either
                        // way.
                        RefreshExplorer(iconType);
                        writer.WriteLine("OK\r\n");
                    }
                    else
                    {
                        // The handler's bool goes back as a one-character line.
                        bool verdict = pipeVerdictHandler(path, iconType);
                        writer.WriteLine(verdict ? "1" : "0");
                    }

                    writer.Flush();
                    // Blocks until the client has read the reply before the next request is read.
                    server.WaitForPipeDrain();
                }
                Logging.Logger.d1($"IconOverlay[{iconType}] Pipe closed");
            }
            catch (Exception exc)
            {
                // A read or write failure ends only this connection; the caller still disconnects
                // and loops to a new instance.
                Logging.Logger.w($"IconOverlay[{iconType}] Failed to read message. Reason: {exc.Message}");
            }
        }

        private static void RefreshExplorer(OverlayIconType iconType)
        {
            // We stop it from getting overwhelmed pretty quickly.
            lock (LockObject)
            {
                DateTime now = DateTime.Now;
                // The check and the update happen under one lock, so across all three pipe threads
                // at most one refresh passes per interval. With a 2 s minimum, requests at 0 s and
                // 1.5 s refresh once, and a third at 2.5 s refreshes again.
                if (now.Subtract(LastTimeRefreshExplorer) <= SystemSettings.IconHandler.MinTimeBetweenExplorerRefresh)
                {
                    Logging.Logger.d1($"IconOverlay[{iconType}] Too soon to refresh Explorer");
                    return;
                }
                LastTimeRefreshExplorer = now;
            }

            Logging.Logger.d1($"IconOverlay[{iconType}] Refreshing Explorer");
            // Runs after the lock is released, so a slow refresh does not hold up the other pipes'
            // throttle checks.
            NativeMethods.RefreshWindowsExplorer();
        }

        /// <summary>
        /// Red icon goes to users that aren't managers, for files checked out by another user.
        /// </summary>
        private static bool RedPipeHandler(string path, OverlayIconType iconType)
        {
            if (GalsatecFileForPath(path) is not GalsatecFile galsatecFile)
            {
                return false;
            }

            GalsatecShare galsatecShare = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (galsatecShare == null)
            {
                return false;
            }

            // A share with no checkout data counts as not managed here, so the file's own checkout
            // decides.
            if (galsatecShare.Checkout?.CurrentUserIsManager ?? false)
            {
                return false;
            }

            return galsatecFile.Checkout?.IsCheckedOutByOtherUser ?? false;
        }

        /// <summary>
        /// Amber icon goes to managers, for files checked out by another user.
        /// </summary>
        private static bool AmberPipeHandler(string path, OverlayIconType iconType)
        {
            if (GalsatecFileForPath(path) is not GalsatecFile galsatecFile)
            {
                return false;
            }

            GalsatecShare galsatecShare = FileSystemManager.ShareForId(galsatecFile.ShareId);
            if (galsatecShare == null)
            {
                return false;
            }

            // Only an explicit false excludes the user: when the share's Checkout is null the test
            // passes and the file's checkout decides.
            if (galsatecShare.Checkout?.CurrentUserIsManager == false)
            {
                return false;
            }

            return galsatecFile.Checkout?.IsCheckedOutByOtherUser ?? false;
        }

        /// <summary>
        /// Green icon goes to files checked out by the current user.
        /// </summary>
        private static bool GreenPipeHandler(string path, OverlayIconType iconType)
        {
            if (GalsatecFileForPath(path) is not GalsatecFile galsatecFile)
            {
                return false;
            }

            // Needs no share lookup, since this colour depends only on the file's own checkout.
            return galsatecFile.Checkout?.IsCheckedOutByCurrentUser ?? false;
        }

        /// <summary>
        /// Returns null, so every handler answers "0", when no user is logged in, when the path
        /// does not parse to a GalsatecFile, or when it is a shortcut link.
        /// </summary>
        private static GalsatecFile GalsatecFileForPath(string path)
        {
            if (!LoginManager.LoggedIn)
            {
                return null;
            }

            // The second output of ParseCommandLinePath is discarded.
            if (GalsatecUtils.ParseCommandLinePath(path, out _) is not GalsatecFile galsatecFile)
            {
                return null;
            }

            if (galsatecFile.IsShortcutLink)
            {
                return null;
            }

            return galsatecFile;
        }

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'NamedPipeServerStream.NamedPipeServerStream(string, PipeDirection, int, PipeTransmissionMode, PipeOptions, int, int, PipeSecurity)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
        private static NamedPipeServerStream CreateServerPipe(string pipeName)
        {
            // WorldSid is the Everyone group, so read/write access to the pipe is granted to every
            // user.
            SecurityIdentifier sidIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            PipeSecurity pipeSecurity = new PipeSecurity();
            pipeSecurity.SetAccessRule(new PipeAccessRule(sidIdentifier, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            try
            {
                // MaxAllowedServerInstances lets a new instance with this name be created while
                // other instances with the same name still exist.
                return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                                                       SystemSettings.IconHandler.PipeTransmissionMode, SystemSettings.IconHandler.PipeOptions,
                                                       SystemSettings.IconHandler.BufferSize, SystemSettings.IconHandler.BufferSize, pipeSecurity);
            }
            catch (Exception exc)
            {
                Logging.Logger.w($"IconOverlay[{pipeName}] Failed to create pipe. Reason:\n{exc}");
                // Rethrown after logging, so StartNamedPipeServer's catch ends that pipe's loop.
                throw;
            }
        }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'NamedPipeServerStream.NamedPipeServerStream(string, PipeDirection, int, PipeTransmissionMode, PipeOptions, int, int, PipeSecurity)' is unsupported on: 'ios', 'maccatalyst', 'tvos'
    }
}
