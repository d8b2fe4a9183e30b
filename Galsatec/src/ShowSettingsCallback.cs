/*
 * Declares the parameterless callback for showing settings.
 */
namespace Galsatec
{
    public delegate void ShowSettingsCallback();
}
