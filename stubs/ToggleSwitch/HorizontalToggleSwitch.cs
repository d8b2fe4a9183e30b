// Stand-in for the ToggleSwitch package, which no package registry serves: its HorizontalToggleSwitch, a
// ToggleButton (IsChecked, Checked, Unchecked) that shows CheckedContent or UncheckedContent beside a thumb sliding
// to the right when on (default template in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls.Primitives;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace ToggleSwitch
{
    public class HorizontalToggleSwitch : ToggleButton
    {
        public static readonly DependencyProperty CheckedContentProperty =
            DependencyProperty.Register(nameof(CheckedContent), typeof(object), typeof(HorizontalToggleSwitch), new PropertyMetadata("ON"));

        public static readonly DependencyProperty UncheckedContentProperty =
            DependencyProperty.Register(nameof(UncheckedContent), typeof(object), typeof(HorizontalToggleSwitch), new PropertyMetadata("OFF"));

        static HorizontalToggleSwitch()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(HorizontalToggleSwitch), new FrameworkPropertyMetadata(typeof(HorizontalToggleSwitch)));
        }

        public object CheckedContent
        {
            get => GetValue(CheckedContentProperty);
            set => SetValue(CheckedContentProperty, value);
        }

        public object UncheckedContent
        {
            get => GetValue(UncheckedContentProperty);
            set => SetValue(UncheckedContentProperty, value);
        }
    }
}
