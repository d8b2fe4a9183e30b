/*
 * Declares a listener shaped like an event handler: a sender and SingleInstanceEventArgs.
 */
namespace Galsatec.Utils
{
    public delegate void PokedListenerWithOptionalArg(object sender, SingleInstanceEventArgs e);
}
