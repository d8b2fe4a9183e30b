using System.Collections.Concurrent;
using NamedPipeWrapper;
using WelriNia.Messages;
using Xunit;
using static Galsatec.Settings.SystemSettings.Service;

namespace WelriNia.Tests;

/// <summary>The pipe between the app (client) and the service (server), with the two message classes.</summary>
public class PipeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private static string NewPipeName() => "WelriNiaTest" + Guid.NewGuid().ToString("N")[..12];

    private static NamedPipeClient<WelriNiaClientMessage, WelriNiaServerMessage> StartClient(string pipeName,
        BlockingCollection<WelriNiaClientMessage> received)
    {
        var client = new NamedPipeClient<WelriNiaClientMessage, WelriNiaServerMessage>(pipeName, ".");
        client.ServerMessage += (_, message) => received.Add(message);
        client.Start();
        return client;
    }

    private static T Take<T>(BlockingCollection<T> collection)
    {
        Assert.True(collection.TryTake(out T? item, Timeout), "nothing arrived");
        return item!;
    }

    [Fact]
    public void ClientConnectsSendsGetsReplyAndDisconnects()
    {
        string pipeName = NewPipeName();
        var events = new BlockingCollection<string>();
        var server = new Server<WelriNiaServerMessage, WelriNiaClientMessage>(pipeName, null);
        server.ClientConnected += c => events.Add("connected");
        server.ClientDisconnected += c => events.Add("disconnected");
        server.ClientMessage += (connection, message) =>
        {
            events.Add($"{message.ServerMessageId}:{message.Arg}");
            connection.PushMessage(new WelriNiaClientMessage(ClientMessageId.PathForPidResponse, message.Arg + "\tC:\\app.exe"));
        };
        server.Start();

        var received = new BlockingCollection<WelriNiaClientMessage>();
        var client = StartClient(pipeName, received);
        try
        {
            Assert.Equal("connected", Take(events));

            client.PushMessage(new WelriNiaServerMessage(ServerMessageId.PathForPidRequest, "42"));
            Assert.Equal("PathForPidRequest:42", Take(events));

            WelriNiaClientMessage reply = Take(received);
            Assert.Equal(ClientMessageId.PathForPidResponse, reply.ClientMessageId);
            Assert.Equal("42\tC:\\app.exe", reply.Arg);

            client.Stop();
            Assert.Equal("disconnected", Take(events));
        }
        finally
        {
            client.Stop();
            server.Stop();
        }
    }

    [Fact]
    public void TwoClientsAtOnceAndPushMessageReachesBoth()
    {
        string pipeName = NewPipeName();
        var messages = new BlockingCollection<(int, string)>();
        var server = new Server<WelriNiaServerMessage, WelriNiaClientMessage>(pipeName, null);
        server.ClientMessage += (connection, message) => messages.Add((connection.Id, message.Arg));
        server.Start();

        var receivedA = new BlockingCollection<WelriNiaClientMessage>();
        var receivedB = new BlockingCollection<WelriNiaClientMessage>();
        var clientA = StartClient(pipeName, receivedA);
        var clientB = StartClient(pipeName, receivedB);
        try
        {
            clientA.PushMessage(new WelriNiaServerMessage(ServerMessageId.MountedDrive, "A"));
            clientB.PushMessage(new WelriNiaServerMessage(ServerMessageId.MountedDrive, "B"));
            var fromClients = new[] { Take(messages), Take(messages) };
            Assert.Equal(new[] { "A", "B" }, fromClients.Select(m => m.Item2).Order());
            Assert.NotEqual(fromClients[0].Item1, fromClients[1].Item1);

            server.PushMessage(new WelriNiaClientMessage(ClientMessageId.ConnectionEstablished, "now"));
            Assert.Equal("now", Take(receivedA).Arg);
            Assert.Equal("now", Take(receivedB).Arg);
        }
        finally
        {
            clientA.Stop();
            clientB.Stop();
            server.Stop();
        }
    }
}
