/*
 * Declares the parameterless listener called when the trash is cleared.
 */
namespace Galsatec.Managers.Trash
{
    delegate void TrashClearedListener();
}
