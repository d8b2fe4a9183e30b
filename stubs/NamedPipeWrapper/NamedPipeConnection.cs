// Stand-in for the NamedPipeWrapper library (not served by any package registry): typed messages over
// System.IO.Pipes with only the members Galsatec and its service call. Each message crosses the pipe as a
// 4-byte little-endian length followed by the message as UTF-8 JSON (System.Text.Json).
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace NamedPipeWrapper;

public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
    where TRead : class where TWrite : class;

public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
    where TRead : class where TWrite : class;

public delegate void PipeExceptionEventHandler(Exception exception);

/// <summary>
/// One end of a connected pipe: reads <typeparamref name="TRead"/> messages on a background task and
/// writes <typeparamref name="TWrite"/> messages.
/// </summary>
public class NamedPipeConnection<TRead, TWrite> where TRead : class where TWrite : class
{
    public int Id { get; }
    public string Name { get; }
    public bool IsConnected => _stream.IsConnected;

    internal event ConnectionMessageEventHandler<TRead, TWrite>? ReceiveMessage;
    internal event ConnectionEventHandler<TRead, TWrite>? Disconnected;
    internal event PipeExceptionEventHandler? Error;

    private readonly PipeStream _stream;
    private readonly object _writeLock = new();

    internal NamedPipeConnection(int id, string name, PipeStream stream)
    {
        Id = id;
        Name = name;
        _stream = stream;
    }

    /// <summary>Writes one message; throws when the pipe is closed.</summary>
    public void PushMessage(TWrite message)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);

        lock (_writeLock)
        {
            _stream.Write(frame);
            _stream.Flush();
        }
    }

    public void Close() => _stream.Dispose();

    internal void Open() => Task.Run(ReadMessages);

    private async Task ReadMessages()
    {
        byte[] header = new byte[4];
        try
        {
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                await _stream.ReadExactlyAsync(body);

                try
                {
                    TRead? message = JsonSerializer.Deserialize<TRead>(body);
                    if (message != null)
                    {
                        ReceiveMessage?.Invoke(this, message);
                    }
                }
                catch (Exception e)
                {
                    // A bad message or a failing handler costs that message only, not the connection.
                    Error?.Invoke(e);
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The other end closed the pipe, or this end was closed.
        }
        catch (Exception e)
        {
            Error?.Invoke(e);
        }
        finally
        {
            _stream.Dispose();
            Disconnected?.Invoke(this);
        }
    }
}
