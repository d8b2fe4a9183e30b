/*
 * Declares the callback that receives a password as a string.
 */
namespace Galsatec.UI
{
    public delegate void ChangePasswordCallback(string password);
}
