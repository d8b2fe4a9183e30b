/*
 * Declares the listener that receives each new StartupState value.
 */
namespace Galsatec.Managers.Startup
{
    public delegate void OnStateChange(StartupState state);
}
