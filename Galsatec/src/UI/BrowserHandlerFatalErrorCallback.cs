/*
 * Declares the callback that receives the error message from a fatal browser handler failure.
 */
namespace Galsatec.UI
{
    internal delegate void BrowserHandlerFatalErrorCallback(string errorMessage);
}
