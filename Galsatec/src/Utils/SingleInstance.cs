using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galsatec.Logging;

namespace Galsatec.Utils;

/// <summary>
/// One running Galsatec per user session. The first instance holds a named mutex and, once
/// listening, takes messages on a named pipe; a later instance sends its command-line argument
/// down that pipe (an empty one is a plain poke) and exits. Both names carry the user and the
/// session, so other users and sessions have their own instance.
/// </summary>
public class SingleInstance : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly string pipeName;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource listening = new();

    public bool IsFirstInstance { get; }

    /// <summary>
    /// Raised on the listening thread for each message from another instance.
    /// </summary>
    public event PokedListenerWithOptionalArg PokedListener;

    public SingleInstance()
    {
        string name = $"Galsatec.SingleInstance.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";
        pipeName = name;
        mutex = new Mutex(true, @"Local\" + name, out bool createdNew);
        IsFirstInstance = createdNew;
    }

    public void PokeFirstInstance()
    {
        SendArgToFirstInstance(string.Empty);
    }

    /// <summary>
    /// Waits up to five seconds for the first instance to listen; a failure is logged.
    /// </summary>
    public void SendArgToFirstInstance(string arg)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(ConnectTimeout);
            client.Write(Encoding.UTF8.GetBytes(arg ?? string.Empty));
            client.Flush();
        }
        catch (Exception e)
        {
            Logger.w($"SingleInstance: Failed to send '{arg}' to the first instance. Reason: {e.Message}");
        }
    }

    /// <summary>
    /// Starts taking messages on a background thread, one connection at a time, until Dispose.
    /// </summary>
    public void ListenForPokes()
    {
        Task.Run(Listen);
    }

    private async Task Listen()
    {
        var token = listening.Token;
        NamedPipeServerStream server = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                server ??= NewServer();
                await server.WaitForConnectionAsync(token);

                // The next instance is waiting before this one closes, so a sender that comes
                // meanwhile never finds the pipe gone (on Linux, closing the last one would drop
                // its connection).
                using var connected = server;
                server = NewServer();

                using var reader = new StreamReader(connected, Encoding.UTF8);
                string arg = await reader.ReadToEndAsync(token);

                PokedListener?.Invoke(this, new SingleInstanceEventArgs(arg));
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                Logger.w("SingleInstance: Failed to receive from another instance. Reason: " + e.Message);
                // A fresh instance next time, in case this one is broken.
                server?.Dispose();
                server = null;
            }
        }

        server?.Dispose();
    }

    private NamedPipeServerStream NewServer()
    {
        return new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    public void Dispose()
    {
        listening.Cancel();
        if (IsFirstInstance)
        {
            try
            {
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the one that took it: closing the handle
                // below frees it all the same.
            }
        }
        mutex.Dispose();
    }
}
