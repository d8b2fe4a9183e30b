/*
 * Holds a server message id and its text argument for the pipe; a null or empty argument is stored
 * as an empty string.
 */
using System;
using static Galsatec.Settings.SystemSettings.Service;

namespace WelriNia.Messages;

[Serializable]
public class WelriNiaServerMessage(ServerMessageId serverMessageId, string? arg) {
	public ServerMessageId ServerMessageId { get; private set; } = serverMessageId;

	public string Arg { get; set; } = string.IsNullOrEmpty(arg) ? "" : arg;

	public override string ToString() {
		return $"{nameof(WelriNiaServerMessage)}({ServerMessageId}, \"{Arg}\")";
	}
}
