using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Galsatec.Logging;

namespace Galsatec.Utils;

public static class ThreadUtils
{
    /// <summary>
    /// Runs the action on the UI thread and returns once it has run. On the UI thread itself, or
    /// where there is no WPF application (tests, also where the WPF runtime is not installed), the
    /// action runs at once on the calling thread.
    /// </summary>
    public static void RunActionOnUIThread(Action action)
    {
        if (!IsWpfAvailable.Value || !InvokeOnDispatcher(action))
        {
            action();
        }
    }

    /// <summary>
    /// False where the WPF assemblies cannot be loaded; then no code here may touch a WPF type.
    /// </summary>
    private static readonly Lazy<bool> IsWpfAvailable = new(() =>
    {
        try
        {
            return LoadWpf();
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    });

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool LoadWpf()
    {
        return typeof(Application).Assembly != null;
    }

    /// <summary>
    /// False when there is no application dispatcher or this already is its thread.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool InvokeOnDispatcher(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return false;
        }

        dispatcher.Invoke(action);
        return true;
    }

    /// <summary>
    /// Runs the action on a thread-pool thread. An exception faults the returned task.
    /// </summary>
    public static Task RunActionInBackground(Action action)
    {
        return Task.Run(action);
    }

    public static Task RunActionInBackground(Func<Task> action)
    {
        return Task.Run(action);
    }

    /// <summary>
    /// Fire and forget: the task runs on the thread pool, and an exception is logged under name
    /// rather than left unobserved.
    /// </summary>
    public static Task FireAsync(Func<Task> action, string name)
    {
        return Task.Run(async () =>
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                Logger.e($"ThreadUtils[{name}]: Failed. Reason: {e}");
            }
        });
    }

    /// <summary>
    /// Runs the action on a thread-pool thread once the delay has passed. The key names the action
    /// in the log if it fails; calls with the same key are not merged.
    /// </summary>
    public static void RunActionInBackgroundAfterTimespan(string key, TimeSpan delay, Action action)
    {
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay);
                action();
            }
            catch (Exception e)
            {
                Logger.e($"ThreadUtils[{key}]: Delayed action failed. Reason: {e}");
            }
        });
    }

    public static void RunActionInBackgroundAfterTimespan(TimeSpan delay, Action action)
    {
        RunActionInBackgroundAfterTimespan(nameof(RunActionInBackgroundAfterTimespan), delay, action);
    }
}
