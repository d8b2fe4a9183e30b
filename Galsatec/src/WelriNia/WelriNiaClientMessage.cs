/*
 * A serializable message pairing a ClientMessageId with a string argument. The constructor stores
 * a null or empty argument as "", so ToString prints the id followed by an empty quoted argument.
 */
using Galsatec.Settings;
using System;

namespace WelriNia
{
    [Serializable]
    public class WelriNiaClientMessage
    {
        public SystemSettings.Service.ClientMessageId ClientMessageId { get; private set; }
        public string Arg { get; set; }

        public WelriNiaClientMessage(SystemSettings.Service.ClientMessageId clientMessageId, string arg)
        {
            ClientMessageId = clientMessageId;
            Arg = String.IsNullOrEmpty(arg) ? "" : arg;
        }

        public override string ToString()
        {
            return string.Format("WelriNiaClientMessage({0}, \"{1}\")", ClientMessageId, Arg);
        }
    }
}
