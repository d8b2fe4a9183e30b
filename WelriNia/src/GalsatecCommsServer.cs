/*
 * Runs a background listener on a named pipe and raises OnMessageReceived for each line a client
 * writes. Start launches one task that loops until WelriNia.StopService is set. Each pass calls
 * startNamedPipeServer, which creates a pipe, waits for one client, hands it to
 * onConnectionEstablished to read lines, disposes it and repeats. If that inner loop throws, the
 * error is logged and the outer loop retries after two seconds. The IsRunning flag, guarded by
 * lockObject, stops a later Start call from launching a second loop once the first has set it.
 */
using Galsatec.Settings;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNia
{
    public delegate void OnMessageReceived(String message);

    class GalsatecCommsServer
    {
        /// <summary>
        /// Guards _isRunning so that reads and writes from different threads go through one lock.
        /// </summary>
        static Object lockObject = new Object();

        static Boolean _isRunning = false;
        public static Boolean IsRunning
        {
            get
            {
                lock (lockObject)
                {
                    return _isRunning;
                }
            }
            private set
            {
                lock (lockObject) { _isRunning = value; }
            }
        }

        /// <summary>
        /// Raised on the pipe thread once per non-empty line, and subscribers run synchronously, so
        /// a slow handler delays reading the next line.
        /// </summary>
        static public event OnMessageReceived OnMessageReceived;

        static public void Start()
        {
            Task.Run(() =>
            {
                if (!IsRunning)
                {
                    IsRunning = true;
                    Logger.Debug("WelriNia: Starting Comms Server");

                    while (!WelriNia.StopService)
                    {
                        startNamedPipeServer();
                        // Reached when the inner loop ended on an exception or on shutdown. The
                        // pause keeps a failing pipe from being recreated in a tight loop, and it
                        // is skipped when stopping.
                        if (!WelriNia.StopService) Thread.Sleep(TimeSpan.FromSeconds(2));
                    }

                    Logger.Debug("WelriNia: Stopped Comms Server");

                }
            });
        }

        static void startNamedPipeServer()
        {
            try
            {
                while (!WelriNia.StopService)
                {
                    // Connections are served one at a time, because the next pipe instance is
                    // created only after this one is disposed.
                    using (NamedPipeServerStream server = createServerPipe())
                    {
                        Logger.Info("WelriNia: Comms Server - waiting for connection");
                        // Blocks with no timeout, so a set StopService is only noticed after a
                        // client connects.
                        server.WaitForConnection();
                        onConnectionEstablished(server);
                        Logger.Info("WelriNia: Comms Server - connection ended");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("WelriNia: Failed to start comms server: error=" + e.Message);
            }
        }

        private static NamedPipeServerStream createServerPipe()
        {
            var pipeSecurity = new PipeSecurity();
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Grants the world SID read and write access on the pipe, so processes under any
            // account can connect.
            pipeSecurity.SetAccessRule(new PipeAccessRule(everyone, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            // Inbound only, message mode, unlimited instance count (-1), and 4096-byte in and out
            // buffers.
            return new NamedPipeServerStream(SystemSettings.Service.Pipe.Name, PipeDirection.In, -1, PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, pipeSecurity);
        }

        static void onConnectionEstablished(NamedPipeServerStream server)
        {
            try
            {
                Logger.Info("WelriNia: Comms Server - Connection Established");
                StreamReader reader = new StreamReader(server);
                while (!WelriNia.StopService)
                {
                    string message = reader.ReadLine();
                    // ReadLine returns null when the client closes its end. Both that and a blank
                    // line end this connection.
                    if (string.IsNullOrEmpty(message)) break;
                    OnMessageReceived?.Invoke(message);
                }
            }
            catch (Exception e)
            {
                Logger.Error("WelriNia: Comms Server - failed to read message: error=" + e.Message);
            }
        }

    }
}
