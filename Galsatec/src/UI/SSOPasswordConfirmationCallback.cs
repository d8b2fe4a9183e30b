/*
 * Declares the parameterless callback for confirming an SSO password.
 */
namespace Galsatec.UI
{
    public delegate void SSOPasswordConfirmationCallback();
}
