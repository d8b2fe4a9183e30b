// Stand-in for the BusyIndicator package, which no package registry serves: its Indicator control, a plain
// Control whose default template (Themes/Generic.xaml) shows three dots lighting up in turn while it is shown.
using System.Windows;
using System.Windows.Controls;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace BusyIndicator
{
    public class Indicator : Control
    {
        static Indicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Indicator), new FrameworkPropertyMetadata(typeof(Indicator)));
        }
    }
}
