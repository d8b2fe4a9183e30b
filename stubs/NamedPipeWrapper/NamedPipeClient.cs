// Stand-in for the NamedPipeWrapper library (not served by any package registry): the client end.
using System.IO.Pipes;

namespace NamedPipeWrapper;

public class NamedPipeClient<TRead, TWrite> where TRead : class where TWrite : class
{
    public event ConnectionMessageEventHandler<TRead, TWrite>? ServerMessage;
    public event ConnectionEventHandler<TRead, TWrite>? Disconnected;
    public event PipeExceptionEventHandler? Error;

    private readonly string _pipeName;
    private readonly string _serverName;
    private readonly object _lock = new();
    private CancellationTokenSource? _connecting;
    private NamedPipeConnection<TRead, TWrite>? _connection;

    /// <summary>Whether the client connects again when the server ends the connection (not after
    /// <see cref="Stop"/>); true, as in the library.</summary>
    public bool AutoReconnect { get; set; } = true;

    /// <param name="serverName">The machine that serves the pipe; "." is this one.</param>
    public NamedPipeClient(string pipeName, string serverName)
    {
        _pipeName = pipeName;
        _serverName = serverName;
    }

    /// <summary>
    /// Connects to the server, waiting until it serves the pipe (or until <see cref="Stop"/>), then reads
    /// its messages on a background task.
    /// </summary>
    public void Start()
    {
        _connecting = new CancellationTokenSource();
        Connect(_connecting.Token);
    }

    private void Connect(CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            pipe.ConnectAsync(token).GetAwaiter().GetResult();
        }
        catch
        {
            pipe.Dispose();
            throw;
        }

        var connection = new NamedPipeConnection<TRead, TWrite>(0, _pipeName, pipe);
        connection.ReceiveMessage += (c, message) => ServerMessage?.Invoke(c, message);
        connection.Error += e => Error?.Invoke(e);
        connection.Disconnected += c =>
        {
            Disconnected?.Invoke(c);
            if (AutoReconnect && !token.IsCancellationRequested)
            {
                Task.Run(() =>
                {
                    try
                    {
                        Connect(token);
                    }
                    catch (Exception e)
                    {
                        // Stopped while waiting for the server is no error.
                        if (!token.IsCancellationRequested) Error?.Invoke(e);
                    }
                });
            }
        };
        lock (_lock)
        {
            if (token.IsCancellationRequested)
            {
                pipe.Dispose();
                return;
            }
            _connection = connection;
        }
        connection.Open();
    }

    public void Stop()
    {
        lock (_lock)
        {
            _connecting?.Cancel();
            _connection?.Close();
        }
    }

    /// <summary>Sends the message to the server; throws when not connected.</summary>
    public void PushMessage(TWrite message)
    {
        var connection = _connection ?? throw new InvalidOperationException($"Not connected to pipe '{_pipeName}'");
        connection.PushMessage(message);
    }
}
