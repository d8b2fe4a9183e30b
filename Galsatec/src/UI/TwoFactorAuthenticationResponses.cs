using Galsatec.Net;

namespace Galsatec.UI
{
    /// <summary>
    /// Receives the Galsatec2FARequired response after a successful challenge.
    /// </summary>
    public delegate void TwoFactorChallengeSuccessCallback(Galsatec2FARequired required);
}
