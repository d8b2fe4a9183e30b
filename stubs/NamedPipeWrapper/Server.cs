// Stand-in for the NamedPipeWrapper library (not served by any package registry): the server end, which
// takes any number of clients at once on one pipe name.
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NamedPipeWrapper;

public class Server<TRead, TWrite> where TRead : class where TWrite : class
{
    public event ConnectionEventHandler<TRead, TWrite>? ClientConnected;
    public event ConnectionEventHandler<TRead, TWrite>? ClientDisconnected;
    public event ConnectionMessageEventHandler<TRead, TWrite>? ClientMessage;
    public event PipeExceptionEventHandler? Error;

    private readonly string _pipeName;
    private readonly PipeSecurity? _pipeSecurity;
    private readonly List<NamedPipeConnection<TRead, TWrite>> _connections = new();
    private CancellationTokenSource? _listening;
    private int _nextId;

    /// <param name="pipeSecurity">Access rules for the pipe (Windows only; other systems ignore them). This
    /// process's own identity is also allowed to create the pipe's next instances, so any number of clients
    /// connect whatever the caller's rules grant.</param>
    public Server(string pipeName, PipeSecurity? pipeSecurity)
    {
        _pipeName = pipeName;
        _pipeSecurity = pipeSecurity;
        if (_pipeSecurity != null && OperatingSystem.IsWindows())
        {
            using var identity = WindowsIdentity.GetCurrent();
            _pipeSecurity.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
    }

    /// <summary>Listens for clients on a background task until <see cref="Stop"/>.</summary>
    public void Start()
    {
        _listening = new CancellationTokenSource();
        CancellationToken token = _listening.Token;
        Task.Run(() => Listen(token));
    }

    /// <summary>Stops listening and closes every client's connection.</summary>
    public void Stop()
    {
        _listening?.Cancel();
        foreach (var connection in Connections())
        {
            connection.Close();
        }
    }

    /// <summary>Sends the message to every connected client.</summary>
    public void PushMessage(TWrite message)
    {
        foreach (var connection in Connections())
        {
            try
            {
                connection.PushMessage(message);
            }
            catch (Exception e)
            {
                Error?.Invoke(e);
            }
        }
    }

    private NamedPipeConnection<TRead, TWrite>[] Connections()
    {
        lock (_connections)
        {
            return _connections.ToArray();
        }
    }

    private async Task Listen(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(token);
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                return;
            }
            catch (Exception e)
            {
                pipe?.Dispose();
                Error?.Invoke(e);
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                continue;
            }

            var connection = new NamedPipeConnection<TRead, TWrite>(Interlocked.Increment(ref _nextId), _pipeName, pipe);
            connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
            connection.Error += e => Error?.Invoke(e);
            connection.Disconnected += c =>
            {
                lock (_connections)
                {
                    _connections.Remove(c);
                }
                ClientDisconnected?.Invoke(c);
            };

            lock (_connections)
            {
                _connections.Add(connection);
            }

            ClientConnected?.Invoke(connection);
            connection.Open();
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        const PipeDirection direction = PipeDirection.InOut;
        const int instances = NamedPipeServerStream.MaxAllowedServerInstances;
        const PipeOptions options = PipeOptions.Asynchronous;

        if (_pipeSecurity != null && OperatingSystem.IsWindows())
        {
            return NamedPipeServerStreamAcl.Create(_pipeName, direction, instances, PipeTransmissionMode.Byte, options, 0, 0, _pipeSecurity);
        }

        return new NamedPipeServerStream(_pipeName, direction, instances, PipeTransmissionMode.Byte, options);
    }
}
