/*
 * Hosts a named pipe that any local user may read and write, and lets the rest of the program talk
 * to a connected client through it. Messages arriving from a client are passed on through the
 * OnMessageReceived event, and outgoing messages are pushed with SendToClient. If the constructor
 * fails, Server stays null: Start then logs an error and leaves Started false, and SendToClient
 * does nothing. Started is set by Start and Stop, while Connected is set by the pipe's connect and
 * disconnect callbacks.
 */
using WelriNia.Messages;
using Galsatec.Settings;
using WelriNia.Utils;

using NamedPipeWrapper;

using System;
using System.IO.Pipes;
using System.Security.Principal;

using static Galsatec.Settings.SystemSettings;

namespace WelriNia.Comms
{
    internal delegate void OnMessageReceived(WelriNiaServerMessage message);

    internal class WelriNiaCommsServer
    {
        private const string LogTag = "CommsServer";

        internal event OnMessageReceived? OnMessageReceived;

        internal bool Started { get; private set; }
        internal bool Connected { get; private set; }

        private NamedPipeWrapper.Server<WelriNiaServerMessage, WelriNiaClientMessage> Server { get; set; }

        // pipes can run as admin, but the user running galsatec cant connect to it
        // https://learn.microsoft.com/en-us/dotnet/api/system.io.pipes.pipesecurity?view=net-8.0
        // https://learn.microsoft.com/en-us/dotnet/api/system.io.pipes.pipeaccessrule?view=net-8.0

        internal WelriNiaCommsServer()
        {
            try
            {
                // WorldSid is the Everyone group. It needs no domain SID, so null is passed.
                SecurityIdentifier allUsersSID = new(WellKnownSidType.WorldSid, null);

                PipeSecurity pipeSecurity = new();
                // ReadWrite lets clients exchange messages, but it leaves out the right to change
                // the pipe's permissions.
                pipeSecurity.SetAccessRule(new PipeAccessRule(allUsersSID, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                // The name comes from shared settings, and a client must open the same name to
                // connect.
                Server = new(Service.Pipe.Name, pipeSecurity);
                Server.ClientConnected += Server_ClientConnected;
                Server.ClientDisconnected += Server_ClientDisconnected;
                Server.ClientMessage += Server_MessageReceived;
                Server.Error += Server_Error;
            }
            catch (Exception ex)
            {
                Logger.Error(LogTag, $"Failed to initialise comms. Reason: {ex.Message}");
            }
        }

        internal void Start()
        {
            try
            {
                // This throws when construction failed; the catch below logs it and leaves Started
                // false.
                ArgumentNullException.ThrowIfNull(Server, nameof(Server));
                Logger.Info(LogTag, "Starting");
                Server.Start();
                Started = true;
            }
            catch (Exception ex)
            {
                Logger.Error(LogTag, $"Failed to start server. Reason: {ex.Message}");
                Started = false;
            }
        }

        internal void Stop()
        {
            try
            {
                ArgumentNullException.ThrowIfNull(Server, nameof(Server));
                // A server that never started is not stopped, so repeated Stop calls are harmless.
                if (Started)
                {
                    Logger.Info(LogTag, "Stopping");
                    Server.Stop();
                    Started = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogTag, $"Failed to stop server. Reason: {ex.Message}");
            }
        }

        internal void SendToClient(WelriNiaClientMessage message) =>
            Server?.PushMessage(message);

        private void Server_ClientConnected(NamedPipeConnection<WelriNiaServerMessage, WelriNiaClientMessage> connection)
        {
            Connected = true;
            var now = DateTime.UtcNow;
            Logger.Info(LogTag, $"Connection Established: {now}");
            // The client is sent the same UTC timestamp that was just logged.
            WelriNiaComms.SendToClient(Service.ClientMessageId.ConnectionEstablished, $"{now}");
        }

        private void Server_ClientDisconnected(NamedPipeConnection<WelriNiaServerMessage, WelriNiaClientMessage> connection)
        {
            Logger.Info(LogTag, "Disconnected");
            Connected = false;
        }

        private void Server_MessageReceived(NamedPipeConnection<WelriNiaServerMessage, WelriNiaClientMessage> connection, WelriNiaServerMessage message) =>
            OnMessageReceived?.Invoke(message);

        private void Server_Error(Exception exception) =>
            Logger.Error(LogTag, $"Comms error: {exception.Message}");
    }
}
