/*
 * Enumerates the two version control actions: checking a file out or in.
 */
namespace Galsatec.Managers.VersionControl
{
    enum CheckoutAction
    {
        CheckOut,
        CheckIn
    }
}
