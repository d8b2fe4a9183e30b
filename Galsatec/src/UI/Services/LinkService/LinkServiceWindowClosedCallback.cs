/*
 * Declares the callback that gets the link item and whether linking succeeded.
 */
using Galsatec.Managers.ServiceLinking;

namespace Galsatec.UI.Services.LinkService
{
    public delegate void LinkServiceWindowClosedCallback(GalsatecLinkServiceItem serviceItem, bool linkedSuccessfully);
}
