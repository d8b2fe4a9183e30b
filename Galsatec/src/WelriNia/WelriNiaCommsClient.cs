/*
 * Wraps a named-pipe client on the local machine that writes WelriNiaServerMessage objects and
 * raises OnMessageReceived for each WelriNiaClientMessage read. Any caller queues outgoing
 * messages with SendToServer. Start runs a background loop that drains the queue in order while
 * Started is true. Stop, or a disconnect without auto-reconnect, clears Started and ends that
 * loop, leaving unsent messages queued.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galsatec.Logging;
using WelriNia.Messages;
using static Galsatec.Settings.SystemSettings.Service;
using Galsatec.Utils;
using NamedPipeWrapper;

namespace WelriNia;

internal class WelriNiaCommsClient {
	internal event OnMessageReceived? OnMessageReceived;

	internal bool Started { get; private set; }
	
	private NamedPipeClient<WelriNiaClientMessage, WelriNiaServerMessage>? Client { get; set; }
	/// <summary>
	/// Outgoing FIFO shared by SendToServer callers and the drain loop, which both lock on it.
	/// </summary>
	private readonly List<WelriNiaServerMessage> SendMessageQueue = new();

	/// <summary>
	/// If this fails, Client stays null, so Start and SendMessage later fail at ThrowIfNull and
	/// only log.
	/// </summary>
	internal WelriNiaCommsClient() {
		try {
			Client =  new NamedPipeClient<WelriNiaClientMessage, WelriNiaServerMessage>(Pipe.Name, ".");

			Client.ServerMessage     += Client_MessageReceived;
			Client.Disconnected      += Client_Disconnected;
			Client.Error             += Client_Error;
		} catch (Exception ex) {
			Logger.e("WelriNiaCommsClient: Failed to initialise comms. Reason: " + ex.Message);
		}
	}

	internal void Start() {
		ThreadUtils.RunActionInBackground(async () => {
			try {
				ArgumentNullException.ThrowIfNull(Client);

				Logger.i("WelriNiaCommsClient: Starting");
				
				Client.Start();
				// Set before draining, because DequeueSendMessageQueue loops only while Started is
				// true.
				Started = true;

				await DequeueSendMessageQueue();
			} catch (Exception ex) {
				Logger.e("WelriNiaCommsClient: Failed to start client. Reason: " + ex.Message);
				Started = false;
			}
		});
	}

	internal void Stop() {
		try {
			if (Started) {
				ArgumentNullException.ThrowIfNull(Client);

				Logger.shutdown("WelriNiaCommsClient: Stopping");

				Started = false;

				Client.Stop();
			}
		} catch (Exception ex) {
			Logger.shutdown("WelriNiaCommsServer: Failed to stop server. Reason: " + ex.Message);
		}
	}

	internal void SendToServer(WelriNiaServerMessage message) {
		lock (SendMessageQueue) {
			SendMessageQueue.Add(message);
		}
	}

	private void Client_Disconnected(NamedPipeConnection<WelriNiaClientMessage, WelriNiaServerMessage> connection) {
		Logger.shutdown("WelriNiaCommsClient: Disconnected");

		// Started stays true only if it already was and the pipe auto-reconnects; otherwise the
		// drain loop exits on its next check.
		Started = Started && (Client?.AutoReconnect ?? false);
	}

	private void Client_MessageReceived(NamedPipeConnection<WelriNiaClientMessage, WelriNiaServerMessage> connection, WelriNiaClientMessage message) {
		OnMessageReceived?.Invoke(message);
	}

	private void Client_Error(Exception exception) {
		Logger.e($"WelriNiaCommsClient: Failed to communicate with App. Reason:\n{exception}");
	}

	private async Task DequeueSendMessageQueue() {
		while (Started) {
			WelriNiaServerMessage? nextMessage = GetNextMessageToSend();

			// After a successful send the loop goes straight to the next message. An empty queue
			// or a failed send waits 0.25 s, and a failed message is already dequeued, so it is
			// not retried.
			if ((nextMessage != null) && SendMessage(nextMessage)) {
				continue;
			}

			await Task.Delay(TimeSpan.FromSeconds(0.25));
		}
	}

	private WelriNiaServerMessage? GetNextMessageToSend() {
		try {
			// Count is read before taking the lock; only the read and removal of the head happen
			// under it.
			if (SendMessageQueue.Count > 0) {
				lock (SendMessageQueue) {
					WelriNiaServerMessage m = SendMessageQueue[0];

					SendMessageQueue.RemoveAt(0);

					return m;
				}
			}

			return null;
		} catch (Exception ex) {
			Logger.e("WelriNiaCommsClient: Failed to access next message. Reason: " + ex.Message);
			return null;
		}
	}

	private bool SendMessage(WelriNiaServerMessage message) {
		if (message == null) {
			return false;
		}

		try {
			ArgumentNullException.ThrowIfNull(Client);

			Client.PushMessage(message);
			return true;
		} catch (Exception ex) {
			Logger.e($"WelriNiaCommsClient: Failed to send message '{message}'. Reason: {ex.Message}");
			return false;
		}
	}
}
