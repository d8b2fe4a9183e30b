/*
 * Routes each text message from GalsatecCommsServer to a handler chosen by the message's prefix.
 * Start records the service instance, subscribes the dispatcher to the server's event and then
 * starts the server, so the subscription is in place before any message arrives. The dispatcher
 * finds the first key the message starts with, takes the text after the first colon as the
 * argument and passes it to the mapped handler. Most handlers are WindowsRegistry update methods,
 * while two local ones handle a drive letter and a stop request. Messages matching no key are
 * logged as warnings.
 */
using Galsatec.Settings;
using System;
using System.Collections.Generic;

namespace WelriNia.NamedPipeServer
{
    class GalsatecCommsMessages
    {
        /// <summary>
        /// Set by Start and read by the stop handler. Until Start runs it is null, and a stop
        /// message does nothing.
        /// </summary>
        private static WelriNia WelriNia { get; set; }

        public static void Start(WelriNia welriNia)
        {
            WelriNia = welriNia;
            // Each call to Start adds another subscription, so calling it twice would dispatch
            // every message twice.
            GalsatecCommsServer.OnMessageReceived += new OnMessageReceived(GalsatecCommsServer_OnMessageReceived);
            GalsatecCommsServer.Start();
        }

        /// <summary>
        /// Keys are the string forms of the configured message types. If two of them format to the
        /// same text, the collection initializer throws when the class is first used.
        /// </summary>
        static Dictionary<string, MessageHandler> MessageHandlers = new Dictionary<string, MessageHandler>()
        {
            { string.Format("{0}", SystemSettings.Service.MessageType.MountedDrive), ProcessMessageMountedDrive },
            { string.Format("{0}", SystemSettings.Service.MessageType.StopService), ProcessMessageStopService },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSOffice365), WindowsRegistry.UpdateOffice365AQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSOfficeOnline), WindowsRegistry.UpdateOfficeOnlineAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSTSVC), WindowsRegistry.UpdateVersionControlAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSFavorites), WindowsRegistry.UpdateBookmarksAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSDuplicateIn), WindowsRegistry.UpdateDuplicateInAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSDuplicateItem), WindowsRegistry.UpdateDuplicateItemAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.AQSGalsatecMenu), WindowsRegistry.UpdateGalsatecMenuAQS },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextGalsatecMenu), WindowsRegistry.UpdateGalsatecMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextFavoriteAdd), WindowsRegistry.UpdateBookmarkAddMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextFavoriteDelete), WindowsRegistry.UpdateBookmarkDeleteMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextTSVCCheckin), WindowsRegistry.UpdateCheckInMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextTSVCCheckout), WindowsRegistry.UpdateCheckOutMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextTSVCDetails), WindowsRegistry.UpdateCheckOutDetailsMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextDuplicateItem), WindowsRegistry.UpdateDuplicateItemMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.TextDuplicateIn), WindowsRegistry.UpdateDuplicateInMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.OffficeOpenWith), WindowsRegistry.UpdateOpenWithOfficeMenuText },
            { string.Format("{0}", SystemSettings.Service.MessageType.Offfice365OpenWith), WindowsRegistry.UpdateOpenWithOffice365MenuText },
        };

        private delegate void MessageHandler(String arg);

        static void GalsatecCommsServer_OnMessageReceived(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Keys are tried in the dictionary's enumeration order and the first prefix match
                // wins, so a key that is itself a prefix of another key can take that other key's
                // messages.
                foreach (String key in MessageHandlers.Keys)
                {
                    if (message.StartsWith(key))
                    {
                        MessageHandler handler = MessageHandlers[key];
                        // Null when the message has no colon, so every handler receives either the
                        // text after the colon or null.
                        String arg = ArgumentForMessage(message);
                        handler?.Invoke(arg);
                        return;
                    }
                }

                Logger.Warn("WelriNia: Comms received unknown message: '" + message + "'");
            }
        }

        static void ProcessMessageMountedDrive(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                Logger.Warn("WelriNia: No drive letter specified in mount message");
                return;
            }

            // Only a single character is accepted: for example, argument "E" passes, "E:" fails
            // here, and an empty argument is caught by the check above.
            if (arg.Length != 1)
            {
                Logger.Warn("WelriNia: Invalid drive letter specified in mount message: '" + arg + "'");
                return;
            }

            WindowsRegistry.UpdateGalsatecDrive(arg);
        }

        static void ProcessMessageStopService(string arg)
        {
            Logger.Info("GalsatecServer: Galsatec app is shutting down service");
            // The argument is ignored, so any text after the prefix still stops the service.
            WelriNia?.Stop();
        }
        
        static string ArgumentForMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return null;
            // Splits on the first colon only: "T:a:b" yields "a:b", and "T:" yields an empty
            // string.
            int pos = message.IndexOf(":");
            if (pos == -1) return null;
            return message.Substring(pos + 1);
        }

    }
}
