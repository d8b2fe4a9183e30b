/*
 * Defines the server-sent event item kinds and the connection status values, plus
 * ServerSentEventReceived, which hands a received SSEItem to its handler.
 */
namespace Galsatec.Net.SSE
{
    enum SSEItemType
    {
        Invalid,
        Comment,
        Ping,
        Upload,
        Copy,
        Move,
        Delete,
        CreateFolder,
        FieldsUpdate,
        Notification,
    }

    enum ServerSentEventsStatus
    {
        Connecting,
        Connected,
        DisconnectPending,
        Disconnected,
        Failed,
        Stalled,
        Disabled
    }

    delegate void ServerSentEventReceived(SSEItem item);
}
