/*
 * Declares the callback that gives a host name and whether its certificate is allowed.
 */
namespace Galsatec.Utils
{
    public delegate void InvalidCertificateCallback(string hostName, bool allow);
}
