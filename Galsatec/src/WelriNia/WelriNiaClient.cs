/*
 * Declares the callback that receives a WelriNiaClientMessage from the client.
 */
using WelriNia.Messages;

namespace WelriNia
{
    delegate void OnMessageReceived(WelriNiaClientMessage message);
}
