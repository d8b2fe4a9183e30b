/*
 * Shows a mashlet's inputs in a grid so the user can fill them in, then exposes the answers once
 * the window closes. The constructor wraps each mashlet input in an InputItem, binds the list to
 * the grid, and subscribes to the window's Closing event and to sign-out. Closing removes both
 * handlers and sets IsClosed on the UI thread. Only the OK button clears IsCancelled, so every
 * other way of closing counts as cancelled.
 */
using Galsatec.Logging;
using Galsatec.Managers.MaSH;
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galsatec.UI.Mash
{
    /// <summary>
    /// Interaction logic for MashletInputWindow.xaml
    /// </summary>
    public partial class MashletInputWindow : Window
    {
        private readonly ObservableCollection<InputItem> InputItems = new ObservableCollection<InputItem>();

        /// <summary>
        /// Builds a new list on every read from each row's name, input type and current Value, in
        /// grid order, so callers see the latest edits.
        /// </summary>
        public List<MashletInput> InputAnswers {
            get {
                List<MashletInput> _inputs = new List<MashletInput>();
                foreach (InputItem iItem in InputItems)
                {
                    MashletInput input = new MashletInput(iItem.Name, iItem.Input.Type, iItem.Value);
                    _inputs.Add(input);
                }

                return _inputs;
            }
        }

        public Mashlet Mashlet { get; private set; }
        public bool IsClosed { get; private set; } = false;
        public bool IsCancelled { get; private set; } = true;

        public MashletInputWindow(GalsatecShare share, GalsatecFile file, Mashlet mashlet)
        {
            InitializeComponent();
            this.Mashlet = mashlet;
            Title = "Galsatec - " + mashlet.ScriptDescription + ": " + (file.Name ?? string.Empty);
            foreach (MashletInput input in mashlet.Inputs)
            {
                InputItems.Add(new InputItem(mashlet, input));
            }

            DataGridMashlets.ItemsSource = InputItems;
            Closing += Window_Closing;
            // SignedOutEvent is static, so the handler holds this window alive until
            // Window_Closing removes it.
            LoginManager.SignedOutEvent += LoginManager_SignedOutEvent;
        }

        public void ShowWindow()
        {
            Show();
            UIUtils.BringWindowToFront(this, topmost: false);
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            Closing -= Window_Closing;
            LoginManager.SignedOutEvent -= LoginManager_SignedOutEvent;

            Logger.i("MashletInput[CLOSE] Closing Window (" + (Mashlet?.ScriptDescription ?? string.Empty) + ")");
            ThreadUtils.RunActionOnUIThread(() => {
                IsClosed = true;
            });
        }

        private void LoginManager_SignedOutEvent()
        {
            Logger.i("MashletInput[CLOSE] Signed-out (" + (Mashlet?.ScriptDescription ?? string.Empty) + ")");
            ThreadUtils.RunActionOnUIThread(() => {
                // Close raises Closing, which runs Window_Closing and removes this handler.
                Close();
            });
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so the flag is already false when Closing handlers and callers read
            // it.
            IsCancelled = false;
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void NumberOnly_TextInputFilter(object sender, TextCompositionEventArgs e)
        {
            // Marks the event handled to block any typed text that is not all digits; "7" gets
            // through, while "-" and "." are rejected.
            e.Handled = !Regex.IsMatch(e.Text, "^\\d*$");
        }
    }
}
