/*
 * Form that shows a caller-supplied title and text in a read-only scrolling box; the OK button
 * closes it.
 */
using System;
using System.Windows.Forms;

namespace CustomAction.UI
{
    public partial class UIMessage : Form
    {
        public UIMessage(String title, String text)
        {
            InitializeComponent();

            this.Text = title;

            messageText.Text = text;
            // Puts the caret after the last character; a null text throws here.
            messageText.SelectionStart = text.Length;
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }        
    }
}
