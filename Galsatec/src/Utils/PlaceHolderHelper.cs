/*
 * Shows grey hint text in an empty text box by swapping the box's background for a brush that
 * paints the text, and swapping back on each text change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galsatec.Utils;

public static class PlaceHolderHelper
{
    /// <summary>
    /// Shows the text greyed inside the box while the box is empty; typing hides it.
    /// </summary>
    public static void SetPlaceHolderText(TextBox textBox, string placeHolderText)
    {
        Brush background = textBox.Background;
        var placeHolder = new VisualBrush(new TextBlock
        {
            Text = placeHolderText,
            Foreground = Brushes.Gray,
            Margin = new Thickness(3, 0, 0, 0)
        })
        {
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center
        };

        void update() => textBox.Background = string.IsNullOrEmpty(textBox.Text) ? placeHolder : background;

        textBox.TextChanged += (sender, args) => update();
        // This sets the right brush at once, since a box that already holds text raises no
        // TextChanged until it is edited.
        update();
    }
}
