/*
 * A serializable message pairing a ServerMessageId with a string argument. The constructor stores
 * a null or empty argument as "", so ToString prints the id followed by an empty quoted argument.
 */
using Galsatec.Settings;
using System;

namespace WelriNia
{
    [Serializable]
    public class WelriNiaServerMessage
    {
        public SystemSettings.Service.ServerMessageId ServerMessageId { get; private set; }
        public string Arg { get; set; }

        public WelriNiaServerMessage(SystemSettings.Service.ServerMessageId serverMessageId, string arg)
        {
            ServerMessageId = serverMessageId;
            Arg = String.IsNullOrEmpty(arg) ? "" : arg;
        }

        public override string ToString()
        {
            return string.Format("WelriNiaServerMessage({0}, \"{1}\")", ServerMessageId, Arg);
        }
    }

}
