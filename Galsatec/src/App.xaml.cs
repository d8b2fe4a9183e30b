/*
 * Starts the application as a single instance and routes work from later launches to it. The
 * constructor starts logging and crash handling, then creates the SingleInstance object. OnStartup
 * then decides whether this process forwards its arguments (or a bare poke) to the running
 * instance and exits, or goes on to StartUp. StartUp and StartInstance run in order: culture,
 * rendering, reboot check, network defaults, drive letter, poke listener, database, and finally
 * StartupManager. Arguments from other launches reach ReceivedCommandLineArgFromOtherInstance,
 * which matches them against the SystemSettings.CommandLine option prefixes and hands the
 * remaining path to the matching manager.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Managers;
using Galsatec.Managers.Bookmarks;
using Galsatec.Managers.Cache;
using Galsatec.Managers.Duplicate;
using Galsatec.Managers.FileAssociations;
using Galsatec.Managers.FileSystem;
using Galsatec.Managers.i18n;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Notifications;
using Galsatec.Managers.Office;
using Galsatec.Managers.OfflineFiles;
using Galsatec.Managers.Startup;
using Galsatec.Managers.UI;
using Galsatec.Managers.VersionControl;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Settings;
using Galsatec.Utils;
using DokanNet;

namespace Galsatec
{
    /// <summary>
    /// 
    /// App.xaml.cs manages the start-up of Galsatec, and handles commands that have been sent to it from other 'instances' of itself.
    ///
    /// By starting itself twice, but having the second instance send a message to the first instance, we can 'pass arguments'
    /// to the 'running' instance. This allows us to register Galsatec as a lightweight way of opening shared files.
    /// 
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Callback run on the UI thread when another launch sends an empty argument; while it is
        /// null, that request does nothing.
        /// </summary>
        public static ShowSettingsCallback ShowSettingsListener { get; set; }
        
        /// <summary>
        /// Shared by OnStartup, StartInstance and Restart. Once Restart sets it to null, the null
        /// checks skip every single-instance step.
        /// </summary>
        private static SingleInstance singleInstance;

        public App()
        {
            // Logging and crash handling start before anything else, so the later startup steps
            // can log and have their crashes handled.
            Logger.Start();
            
            CrashManager.Start(Dispatcher);

            // Created here so that OnStartup can ask IsFirstInstance before any UI is loaded.
            singleInstance = new SingleInstance();
        }

        /// <summary>
        /// Disposes the single-instance object and shuts the application down; this method itself
        /// starts no new process.
        /// </summary>
        public static void Restart()
        {
            Logger.d1("Restart::Shutting down current app");
            // The null-conditional call plus the null assignment make a second call harmless.
            singleInstance?.Dispose();
            singleInstance = null;

            Current.Shutdown();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // With no arguments, a second launch only pokes the running instance and exits, while
            // the first launch falls through to StartUp.
            if (e.Args.Length == 0)
            {
                if (singleInstance != null && !singleInstance.IsFirstInstance)
                {
                    singleInstance.PokeFirstInstance();

                    Shutdown();

                    return;
                }

                // else continue on to load UI as we're the first instance started
            }
            else
            {
                // Delegate arg handling to the first instance
                if (SystemSettings.CommandLine.AllOptions.Contains(e.Args[0]))
                {
                    // Only the first argument is tested against the known options. When it
                    // matches, all arguments are joined with spaces and sent as one message, so an
                    // option followed by a path split by the shell arrives as a single string.
                    SendCommandToRunningInstance(string.Join(" ", e.Args));
                    Shutdown();
                    return;
                }

                // Otherwise, we're opening a Galsatec drive file from the O/S.
                OpenRegisteredFileInRunningInstance(e.Args);

                // Launches with arguments always exit after forwarding them and never reach
                // StartUp themselves.
                Shutdown();
                return;
            }

            // Reached only by a first instance started without arguments.
            StartUp();
        }

        /// <summary>
        /// Runs the first startup phase in order and ends by calling StartInstance, unless the
        /// reboot flag stops it. Along the way it sets process-wide defaults, including a default
        /// frame rate of 5 per second for WPF animations that set none of their own.
        /// </summary>
        public static void StartUp()
        {
            // Runs before the reboot prompt and alerts below read their Strings text.
            LanguageManager.SwitchCultureFromFile();

            if (WindowsRegistrySettings.SoftwareRender)
            {
                Logger.w("Startup: Using software rendering");
                // Forces WPF to render without hardware acceleration for the whole process when
                // the registry setting asks for it.
                RenderOptions.ProcessRenderMode =RenderMode.SoftwareOnly;
            }

            // A present reboot-flag file ends startup here whatever the user answers: Yes starts a
            // Windows restart, No shuts the app down, and neither path reaches StartInstance.
            if (File.Exists(SystemSettings.RebootFlagTouchfile))
            {
                // Show a warning message, because something changed on the host OS that need a reboot
                NativeMethods.DeleteFileAtShutdown(SystemSettings.RebootFlagTouchfile);
                
                // The call above only schedules the flag file for deletion, so the file is still
                // present on any launch before that deletion happens.
                Logger.w("Startup: Galsatec needs to reboot - checking with the user");
                if (MessageBox.Show(Strings.REBOOT_REQUIRED,
                        Strings.GALSATEC_APP_NAME, MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                    MessageBoxResult.Yes)
                {
                    // Runs the Windows shutdown command with /r /t 5, which restarts the machine
                    // after five seconds; this process itself is not shut down here.
                    ProcessUtils.Execute("shutdown", "/r /t 5", null);
                }
                else
                {
                    // User said 'no' so we exit.
                    Current.Shutdown();
                }

                return;
            }

            // Process-wide HTTP defaults are applied before any service starts: the allowed TLS
            // protocols, the per-host connection limit, and no Expect: 100-continue, so request
            // bodies are sent without waiting for the server's interim reply.
            ServicePointManager.SecurityProtocol = SystemSettings.Client.SupportedSecurityProtocols;
            ServicePointManager.DefaultConnectionLimit = SystemSettings.Client.ConnectionLimit;
            ServicePointManager.Expect100Continue = false;

            // Explicitly set desired frame
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof(Timeline),
                new FrameworkPropertyMetadata { DefaultValue = 5 });

            // CALLED at end of startup phases
            StartInstance();
        }

        /// <summary>
        /// Second startup phase. Each failure path shows an alert and shuts down with exit code -1,
        /// so the later steps run only when both a drive letter and the database are available.
        /// </summary>
        private static void StartInstance()
        {
            ConfigurationUtils.CheckSettings();

            // Check if we can access the drive
            if (!Configuration.ChooseDefaultDriveLetter())
            {
                // StartInstance returns right after queueing this action, so the listener,
                // database and StartupManager are never started when no drive letter can be
                // chosen.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    var msg = LocaliseManager.StringWithOption(Strings.ADMIN_DRIVE_UNAVAILABLE, LocaliseOptions.AppendPleaseContactYourSystemAdministrator);
                    UIUtils.Alert(null, msg, options:MessageBoxButton.OK, icon: MessageBoxImage.Error);
                    Current.Shutdown(-1);
                });
                return;
            }
            
            // Log a startup message
            LogStartupMessage();

            // Listen for args from other instances
            // This must go before any dependent services are started, but after the singleInstance check
            if (singleInstance != null)
            {
                // The handler is subscribed before ListenForPokes starts, so no message received
                // once listening begins reaches an empty event.
                singleInstance.PokedListener += ReceivedCommandLineArgFromOtherInstance;
                singleInstance.ListenForPokes();
            }

            // We want to ensure we can open the database before we go any further
            if (!GalsatecDatabase.OpenDatabase())
            {
                Logger.e("Galsatec: Fatal Error - Cannot open database.");
                
                // As with the drive check, the alert and Shutdown(-1) are queued to the UI thread
                // while this method returns immediately.
                ThreadUtils.RunActionOnUIThread(() =>
                {
                    UIUtils.Alert(null, Strings.FATAL_ERROR, options:MessageBoxButton.OK, icon: MessageBoxImage.Error);
                    Current.Shutdown(-1);
                });
                return;
            }

            // Start the settings and ui chain
            StartupManager.Startup();
        }

        /// <summary>
        /// Uses a fresh SingleInstance rather than the static one to send the joined command to the
        /// running instance as one message.
        /// </summary>
        private static void SendCommandToRunningInstance(string command)
        {
            SingleInstance si = new SingleInstance();
            si.SendArgToFirstInstance(command);
        }

        /// <summary>
        /// Each argument is sent as its own message, so several files passed at once are handled
        /// one by one by the receiver's fallback branch, unless an argument starts with an option
        /// prefix.
        /// </summary>
        private static void OpenRegisteredFileInRunningInstance(string[] args)
        {
            SingleInstance si = new SingleInstance();
            foreach (string arg in args)
            {
                si.SendArgToFirstInstance(arg);
            }
        }

        /// <summary>
        /// Handles one message from another launch. The work runs in the background so the awaited
        /// manager calls do not hold up the event source, and only the settings callback is
        /// marshalled to the UI thread here. Branches are tested in order and the first matching
        /// prefix wins, so where one option text begins with another, the longer one must be tested
        /// first, as with CheckOutDetails before CheckOut, DuplicateIn before Duplicate and
        /// OfflineUpdateAll before OfflineUpdate.
        /// </summary>
        private static void ReceivedCommandLineArgFromOtherInstance(object sender, SingleInstanceEventArgs eventArgs)
        {
            ThreadUtils.RunActionInBackground(async () =>
            {
                var arg = eventArgs.CommandLineArg;
                
                Logger.i($"Galsatec[ARGS] Received '{arg}'");
                
                // An empty argument opens the settings instead of being treated as a path.
                if (string.IsNullOrEmpty(arg))
                {
                    // Show the settings
                    ThreadUtils.RunActionOnUIThread(() =>
                    {
                        ShowSettingsListener?.Invoke();
                    });
                    
                    return;
                }

                // Quit is handled by moving StartupManager to its Shutdown state rather than by
                // shutting the application down directly.
                if (arg.StartsWith(SystemSettings.CommandLine.Quit))
                {
                    StartupManager.UpdateState(StartupState.Shutdown);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.CheckOutDetails))
                {
                    // Substring(len, arg.Length - len) keeps everything after the option; for
                    // example, an 8-character option in a 20-character argument leaves the last 12
                    // characters. That remainder is passed on without the drive-letter check that
                    // PathForCommandLineArgument applies.
                    VersionControlManager.CheckoutDetails(arg.Substring(SystemSettings.CommandLine.CheckOutDetails.Length, arg.Length - SystemSettings.CommandLine.CheckOutDetails.Length));
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.Checkin))
                {
                    await VersionControlManager.CheckInFile(arg.Substring(SystemSettings.CommandLine.Checkin.Length, arg.Length - SystemSettings.CommandLine.Checkin.Length), true, null);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.CheckOut))
                {
                    string driveRelPath = arg.Substring(SystemSettings.CommandLine.CheckOut.Length, arg.Length - SystemSettings.CommandLine.CheckOut.Length);
                    await VersionControlManager.CheckoutFile(driveRelPath, true, null);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.CustomFields))
                {
                    string driveRelPath = arg.Substring(SystemSettings.CommandLine.CustomFields.Length, arg.Length - SystemSettings.CommandLine.CustomFields.Length);
                    CustomFieldsWindowManager.ShowCustomFieldsForPath(driveRelPath);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.Mashlets))
                {
                    string driveRelPath = arg.Substring(SystemSettings.CommandLine.Mashlets.Length, arg.Length - SystemSettings.CommandLine.Mashlets.Length);
                    MashletsWindowManager.ShowChooseMashletsForPath(driveRelPath);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.AddBookmark))
                {
                    // PathForCommandLineArgument returns null on any parse failure, in which case
                    // the bookmark call is skipped and only its logged warning remains.
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.AddBookmark, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        await BookmarkManager.AddBookmark(drivePath, false, false);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.DeleteBookmark))
                {
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.DeleteBookmark, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        await BookmarkManager.DeleteBookmark(drivePath);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.DuplicateIn))
                {
                    // Drag and dropped a file/folder onto an existing directory
                    string path = arg.Substring(SystemSettings.CommandLine.DuplicateIn.Length + 1, arg.Length - (SystemSettings.CommandLine.DuplicateIn.Length + 1));
                    // The substring skips one character beyond the option, so the character
                    // between option and path is dropped; for example, with a 10-character option
                    // the path starts at index 11.
                    await DuplicateManager.DuplicateIn(path);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.Duplicate))
                {
                    // Make a Duplicate of a file or folder
                    string path = arg.Substring(SystemSettings.CommandLine.Duplicate.Length + 1, arg.Length - (SystemSettings.CommandLine.Duplicate.Length + 1));
                    await DuplicateManager.Duplicate(path);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.EditWithBrowserBasedOfficeApp))
                {
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.EditWithBrowserBasedOfficeApp, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        await OfficeCloudDocumentManager.BrowserBasedApp.EditCloudDocumentAtDrivePath(drivePath);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.EditWithLocalOfficeApp))
                {
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.EditWithLocalOfficeApp, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        await OfficeCloudDocumentManager.LocalOfficeApp.EditCloudDocumentAtDrivePath(drivePath);
                    }
                }
                else if (arg.Equals(SystemSettings.CommandLine.RefreshMyFiles))
                {
                    // Matched with Equals rather than StartsWith, so this option only applies when
                    // it is sent with nothing after it.
                    StartupManager.UpdateState(StartupState.RefreshGalsatecShares);
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.RefreshDirectory))
                {
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.RefreshDirectory, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        // Refreshing the My Files directory while logged in reloads the share list
                        // through StartupManager. Any other directory, or My Files while logged
                        // out, is invalidated in DirectoryCache with a forced remote refresh.
                        if (string.Equals(drivePath, FileSystemManager.MyFilesDir.ItemFullLocalPath) && LoginManager.LoggedIn)
                        {
                            StartupManager.UpdateState(StartupState.RefreshGalsatecShares);
                        }
                        else
                        {
                            await DirectoryCache.InvalidateDirectory(drivePath, InvalidatePolicy.ForceRefreshExpireRemote, true);
                        }
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.OfflineUpdateAll))
                {
                    // From context menu command - "Update all offline files"
                    // NB: We don't need to do anything to refresh the 'Explorer cache' - as the files have not changed on disk
                    // Just items in the Galsatec UI, so the refresh will happen 'automatically' when the user next navigates
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.OfflineUpdateAll, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        OfflineFilesManager.Filesystem.UpdateAllOfflineFiles(drivePath);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.OfflineAdd))
                {
                    // From context menu command - "+ Offline"
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.OfflineAdd, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        OfflineFilesManager.Filesystem.MakeAvailableOffline(drivePath);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.OfflineRemove))
                {
                    // From context menu command - "- Offline"
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.OfflineRemove, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        OfflineFilesManager.Filesystem.RemoveFromOfflineFiles(drivePath);
                    }
                }
                else if (arg.StartsWith(SystemSettings.CommandLine.OfflineUpdate))
                {
                    string? drivePath = PathForCommandLineArgument(SystemSettings.CommandLine.OfflineUpdate, arg);
                    if (!string.IsNullOrEmpty(drivePath))
                    {
                        OfflineFilesManager.Filesystem.UpdateOfflineFile(drivePath);
                    }
                }
                else
                {
                    // Assume it's a file or folder from SendTO
                    string realPath = NativeMethods.GetRealPath(arg);
                    // Convert to Drive path
                    realPath = DriveUtils.PathForDrivePath(realPath, false);
                    // An argument matching no option is treated as a file or folder: it is
                    // expanded by GetRealPath and converted by DriveUtils.PathForDrivePath. A
                    // blank result is reported using the original argument.
                    if (!string.IsNullOrWhiteSpace(realPath))
                    {
                        // The cached FileItem may be null; it is passed along as is, together with
                        // the original argument and the converted path.
                        FileItem? fileItem = FileSystemCache.GetFile(realPath);
                        await FileAssociationsManager.Open.File(arg, realPath, fileItem, (success, errorMessage) =>
                        {
                            // Failures show a notification naming only the file part of the path,
                            // followed by the error message after a blank line.
                            if (!success)
                            {
                                NotificationManager.ShowError(LocaliseManager.LocaliseUsingKeyValue(Strings.FAILED_TO_OPEN_ITEM, "item", Path.GetFileName(realPath)) + "\n\n" + errorMessage);
                            }
                        });
                    }
                    else
                    {
                        NotificationManager.ShowError(LocaliseManager.LocaliseUsingKeyValue(Strings.FAILED_TO_OPEN_ITEM, "item", arg));
                    }
                }
            });
        }

        // Handles removing the Galsatec drive letter from a full local path
        static private string? PathForCommandLineArgument(string commandLineOption, string arg)
        {
            // Returns the path after the option with the drive prefix removed, or null when the
            // argument is empty, no drive letter is set, or the resolved path lies outside the
            // drive. Each of these cases is thrown and caught here, so it ends in one logged
            // warning.
            string? argPath;
            try
            {
                if (string.IsNullOrEmpty(arg))
                {
                    throw new Exception("Path is empty");
                }

                var driveLetter = Configuration.DriveLetter;
                if (string.IsNullOrEmpty(driveLetter))
                {
                    throw new Exception("Drive is not ready - no drive letter.");
                }

                // Trimming both before and after the option is stripped removes spaces around the
                // whole argument as well as between the option and the path.
                arg = arg.Trim();
                // Strip the command from the string
                arg = arg.Substring(commandLineOption.Length, arg.Length - commandLineOption.Length).Trim();
                // NB: arg might be a shortname like PATHTO~1 etc
                string realPath = NativeMethods.GetRealPath(arg);
                // The comparison ignores case, so a path whose drive letter differs in case from
                // Configuration.DriveLetter still passes.
                if (!realPath.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Path is not on the Galsatec drive '{driveLetter}'.");
                }

                arg = realPath;
                // Strip the drive letter
                int ix = driveLetter.Length - 1;
                // ix is one less than the drive letter's length, so its last character is kept;
                // for example, with a three-character drive letter ix is 2 and the result starts
                // at the path's third character.
                arg = arg.Substring(ix, arg.Length - ix);
                argPath = arg;
            }
            catch (Exception e)
            {
                // The warning shows arg as it stood when the failure happened, which may already
                // be trimmed or stripped of its option.
                Logger.w("GalsatecMain: Cannot parse path in '" + arg + "'. Reason=" + e.Message);
                argPath = null;
            }

            return argPath;
        }
        
        /// <summary>
        /// Writes one block of startup diagnostics: versions, platform, drive and security
        /// settings, enabled shares and user agent, then the resolved network addresses.
        /// </summary>
        private static void LogStartupMessage()
        {
            Logger.i("====[ Galsatec Startup ]====");
            Logger.i("Galsatec[Startup]: Galsatec (version " + Configuration.GetAppVersion() + ")");
            Logger.i("Galsatec[Startup]: O/S " + Configuration.GetPlatform() + " (version " +
                     Configuration.GetOSVersion() + ")");
            if (Configuration.IsWindowsServerOS)
            {
                Logger.i($"Galsatec[Startup]: Windows Server ({Configuration.ProcessArchitecture})");
            }
            else if (Configuration.IsWindowsWorkstationOS)
            {
                Logger.i($"Galsatec[Startup]: Windows PC ({Configuration.ProcessArchitecture})");
            }
            else
            {
                // Logged as an error when neither Configuration check identifies the OS type;
                // startup still continues.
                Logger.e($"Galsatec[Startup]: Cannot determine if Server or PC!");
            }

            Logger.i("Galsatec[Startup]: Drive: " + Configuration.DriveLetter);
            Logger.i("Galsatec[Startup]: Drive Type: " + ((Configuration.IsUseRemovableDrive) ? "Removable" : "Network"));
            Logger.i("Galsatec[Startup]: User Can Change Drive Type: " +
                     ((Configuration.IsUserCanSelectDriveType) ? "true" : "false"));
            
            Logger.i("Galsatec[Startup]: Require Bitlocker: " +
                     ((SecurityConfiguration.IsRequireBitlocker) ? "true" : "false"));
            Logger.i("Galsatec[Startup]: Require A/V: " +
                     ((SecurityConfiguration.IsRequireAntivirus) ? "true" : "false"));
            Logger.i("Galsatec[Startup]: Detect Rename Threats: " +
                     ((SecurityConfiguration.IsRequireDetectRenameThreat) ? "true" : "false"));
            Logger.i("Galsatec[Startup]: Detect Extension Threats: " +
                     ((SecurityConfiguration.IsRequireDetectExtensionsThreat) ? "true" : "false"));

            string sharesInfo;
            // An empty EnabledShares list is logged as ALL; otherwise the share names are joined
            // with commas.
            if (WindowsRegistrySettings.EnabledShares.Count == 0)
            {
                sharesInfo = "ALL";
            }
            else
            {
                sharesInfo = String.Join(",", WindowsRegistrySettings.EnabledShares);
            }

            Logger.i("Galsatec[Startup]: Enabled Shares (registry): " + sharesInfo);

            Logger.i("Galsatec[Startup]: User Agent: " + Configuration.GetUserAgent());

            NetUtils.LogResolvedAddresses();
        }
    }
}
