/*
 * Shows the bundled licensing text, rendered as HTML, in a window that its OK button closes.
 */
namespace Galsatec.UI
{
    public partial class GalsatecCreditsWindow
    {
        public GalsatecCreditsWindow()
        {
            InitializeComponent();
            HTMLContent.NavigateToString(Properties.Resources.Licensing);
        }

        private void ButtonOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
