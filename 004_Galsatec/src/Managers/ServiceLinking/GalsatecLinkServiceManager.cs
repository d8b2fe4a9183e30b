using Galsatec.Models;
using Galsatec.Net;

namespace Galsatec.Managers.ServiceLinking
{
    /// <summary>
    /// The bool returned after each attempt decides whether polling continues.
    /// </summary>
    public delegate bool ShouldContinuePollingCallback(bool linkedSuccessfully);
    delegate void GalsatecLinkServiceCallback(bool cancelled);
    /// <summary>
    /// Only the two failure callbacks carry a GalsatecError with the service. The others pass a
    /// share or nothing.
    /// </summary>
    public interface IGalsatecLinkServiceManagerInterface
    {
        void GalsatecLinkServiceManagerLinkingShare(GalsatecShare share);
        void GalsatecLinkServiceManagerRefreshingShare(GalsatecShare share);
        void GalsatecLinkServiceManagerRefreshingServices();
        void GalsatecLinkServiceManagerRefreshedServices();
        void GalsatecLinkServiceManagerCancelledOperation();
        void GalsatecLinkServiceManagerFailedToLink(Galsatec.Models.WelriNia service, GalsatecError error);
        void GalsatecLinkServiceManagerFailedToUnlink(Galsatec.Models.WelriNia service, GalsatecError error);
    }
}
