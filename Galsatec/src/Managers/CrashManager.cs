using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Galsatec.Logging;
using Galsatec.Utils;
using Galsatec.Properties;
using System.Windows.Forms;
using Galsatec.Settings;

namespace Galsatec.Managers
{
    /// <summary>
    /// Installs process-wide crash handlers and shows at most one restart prompt at a time.
    /// </summary>
    class CrashManager
    {
        private static bool PromptingUserToRestart { get; set; }

        public static void Start(Dispatcher appDispatcher)
        {
            // Our global unhandled exception handler that captures unhanlded exceptions
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(
                (sender, args) => ProcessUnhandledException(args.ExceptionObject as Exception, "AppDomain.CurrentDomain.UnhandledException", true)                
            );

            // This catches an unhandled exception in asynchronous tasks
            TaskScheduler.UnobservedTaskException += new EventHandler<UnobservedTaskExceptionEventArgs>(
                (sender, args) => ProcessUnhandledException(args.Exception, "TaskScheduler.UnobservedTaskException", true)                
            );

            // Our global WPF unhandled exception handler that captures uncaught exceptions on the UI thread
            appDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(
                (sender, args) =>
                {
                    // UI-thread exceptions are marked as handled, so the app keeps running after
                    // they are logged, without any prompt.
                    args.Handled = true;
                    Logger.crash($"UnhandledException:\n{args.Exception}");
                }
            );
        }

        // Private

        private static void ProcessUnhandledException(Exception exception, string unhandledExceptionType, bool promptUserForShutdown)
        {
            // Ignore OperationCanceledException during shutdown, as they are expected and not meaningful.
            if (exception is OperationCanceledException)
            {
                Logger.shutdown("Ignoring OperationCanceledException during shutdown");
                return;
            }

            Logger.crash($"An unexpected error occurred: {unhandledExceptionType}\n{exception}");     

            if (promptUserForShutdown && !PromptingUserToRestart)
            {
                // This flag is set before dispatching so that a second crash arriving while the
                // prompt is pending does not open a second dialog. The check-and-set is not
                // atomic.
                PromptingUserToRestart = true;

                ThreadUtils.RunActionOnUIThread(() =>
                {
                    // Show prompt to shut down and restart the app
                    MessageBoxResult result = UIUtils.AlertYN(null, Strings.ERROR_FATAL, MessageBoxImage.Error, Strings.YES, Strings.NO, SystemSettings.Styles.CButtonDefault, SystemSettings.Styles.CButtonDefault);
                    // Choosing No restarts the app. Both answers then shut the current instance
                    // down.
                    if (result == MessageBoxResult.No)
                    {
                        System.Windows.Forms.Application.Restart();
                    }

                    // Shut down
                    System.Windows.Application.Current.Shutdown();
                    PromptingUserToRestart = false;
                });
            }
        }
    }
}
