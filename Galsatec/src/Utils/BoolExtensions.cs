using System.Windows;

namespace Galsatec.Utils;

public static class BoolExtensions
{
    /// <summary>
    /// True shows the element; false collapses it, so it takes no space.
    /// </summary>
    public static Visibility ToVisibility(this bool visible)
    {
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public static Visibility ToInvertedVisibility(this bool hidden)
    {
        return (!hidden).ToVisibility();
    }
}
