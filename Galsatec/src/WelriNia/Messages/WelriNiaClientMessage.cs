/*
 * Holds a client message id and its text argument for the pipe; a null or empty argument is stored
 * as an empty string.
 */
using System;
using static Galsatec.Settings.SystemSettings.Service;

namespace WelriNia.Messages;

[Serializable]
public class WelriNiaClientMessage(ClientMessageId clientMessageId, string? arg) {
	public ClientMessageId ClientMessageId { get; private set; } = clientMessageId;

	public string Arg { get; set; } = string.IsNullOrEmpty(arg) ? "" : arg;

	public override string ToString() {
		return $"{nameof(WelriNiaClientMessage)}({ClientMessageId}, \"{Arg}\")";
	}
}
