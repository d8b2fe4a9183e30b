namespace WelriNia
{
    /// <summary>
    /// Each member needs a case in ValueKeyForGalsatecIconOverlay, or its update throws.
    /// </summary>
    enum IconOverlayType
    {
        Green,
        Amber,
        Red,
    }
}
