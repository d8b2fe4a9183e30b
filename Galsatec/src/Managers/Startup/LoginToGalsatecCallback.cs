using Galsatec.Net;

namespace Galsatec.Managers.Startup
{
    /// <summary>
    /// Carries the success flag and a GalsatecError together.
    /// </summary>
    delegate void LoginToGalsatecCallback(bool success, GalsatecError error);
}
