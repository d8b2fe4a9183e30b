/*
 * Declares the sign-in dialog contract: show, activate, close and a cancellation flag.
 */
namespace Galsatec.Interfaces
{
    interface ISignInInterface
    {
        bool Cancelled { get; set; }

        bool? ShowDialog();
        bool Activate();
        void Close();
    }
}
