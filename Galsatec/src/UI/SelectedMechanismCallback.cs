/*
 * Declares the callback that receives the name of the chosen sign-in mechanism.
 */
namespace Galsatec.UI
{
    delegate void SelectedMechanismCallback(string chosenMechanim);
}
