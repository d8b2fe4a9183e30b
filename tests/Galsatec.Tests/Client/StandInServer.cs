using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Galsatec.Tests.Client;

/// <summary>
/// The server stand-in (stubs/GalsatecServer) run as its own process on a free port, serving a
/// fresh root folder with one share, "Documents", holding a.txt.
/// </summary>
sealed class StandInServer : IDisposable
{
    public const string User = "alice";
    public const string Password = "secret";
    public const string FileText = "hello world from galsatec";

    /// <summary>
    /// Chosen once, so a restart after Stop listens on the same address the client already holds.
    /// </summary>
    public int Port { get; } = FreePort();
    public string Root { get; } = Directory.CreateTempSubdirectory("galsatec-server-").FullName;
    public string Address => $"127.0.0.1:{Port}";

    private readonly string[] extraArguments;
    private Process process;

    public StandInServer(params string[] extraArguments)
    {
        this.extraArguments = extraArguments;
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        File.WriteAllText(Path.Combine(Root, "Documents", "a.txt"), FileText);
        Start();
    }

    /// <summary>
    /// Starts the server (again, after Stop: its tokens are gone, its files stay).
    /// </summary>
    public void Start()
    {
        // Output is redirected so Start can watch for the ready line and report everything printed
        // if starting fails.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "GalsatecServer.dll"), "--port", $"{Port}", "--user", User,
                                          "--password", Password, "--root", Root }.Concat(extraArguments))
        {
            info.ArgumentList.Add(argument);
        }
        var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        process = new Process { StartInfo = info };
        process.OutputDataReceived += (_, e) =>
        {
            output.Enqueue(e.Data ?? "");
            // The ready line is the only sign that counts as started.
            if (e.Data?.StartsWith("Galsatec stand-in server") == true) started.TrySetResult(true);
        };
        process.ErrorDataReceived += (_, e) => output.Enqueue(e.Data ?? "");
        // An exit before the ready line completes the wait with false, so the failure shows at
        // once instead of after 30 seconds.
        process.Exited += (_, _) => started.TrySetResult(false);
        process.EnableRaisingEvents = true;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // A server a test never disposed ends with the test run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        // Combined with &&, the assertion fails both on a timeout and on an exit before the ready
        // line.
        Assert.True(started.Task.Wait(TimeSpan.FromSeconds(30)) && started.Task.Result, "Server failed to start:\n" + string.Join("\n", output));
    }

    public void Stop()
    {
        process.Kill();
        process.WaitForExit();
    }

    public void Dispose()
    {
        // Stop is skipped when the process has already ended, for example after a test's own Stop.
        if (!process.HasExited)
        {
            Stop();
        }
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, true);
        }
    }

    private static int FreePort()
    {
        // Binds port 0 so the OS picks a free port, reads that port and releases it on dispose, so
        // the server can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
