/*
 * Declares the parameterless delegate invoked when the user signs out.
 */
namespace Galsatec.Managers.Startup
{
    delegate void LoginManagerSignedOut();
}
