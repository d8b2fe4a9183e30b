/*
 * Declares the handler that is told whether the user should be signed out.
 */
namespace Galsatec.UI
{
    delegate void CheckSignOutUserHandler(bool signOut);
}
