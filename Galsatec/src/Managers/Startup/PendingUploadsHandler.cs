/*
 * Declares the handler that is told whether startup should continue past pending uploads.
 */
namespace Galsatec.Managers.Startup
{
    delegate void PendingUploadsHandler(bool shouldContinue);
}
