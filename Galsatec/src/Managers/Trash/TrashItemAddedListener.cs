/*
 * Declares the listener that receives a TrashItem added to the trash.
 */
namespace Galsatec.Managers.Trash
{
    delegate void TrashItemAddedListener(TrashItem trashItem);
}
