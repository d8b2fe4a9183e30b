/*
 * Declares three overlay colours, where Green, Amber and Red take the values 0, 1 and 2.
 */
namespace WelriNia.IconOverlays
{
    internal enum IconOverlayType
    {
        Green,
        Amber,
        Red
    }
}
