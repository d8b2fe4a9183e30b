/*
 * A TextBox that accepts only a signed decimal number in the current culture's format. It screens
 * typed and pasted text by applying the edit to a copy of the current text and matching the result
 * against a pattern. On losing focus, it reformats the text as a parsed double or clears it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galsatec.UICustomControls {
    public class NumberTextBox : TextBox {
        /// <summary>
        /// Built once on first use from the culture in effect at that moment and reused afterwards.
        /// </summary>
        private Regex _ValidInputRegex;

        private Regex ValidInputRegex {
            get {
                if (_ValidInputRegex == null) {
                    string negSign = Regex.Escape(NumberFormatInfo.CurrentInfo.NegativeSign);
                    string posSign = Regex.Escape(NumberFormatInfo.CurrentInfo.PositiveSign);
                    string decimalSeparator = Regex.Escape(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);

                    // With en-US symbols this accepts an optional sign, digits, and at most one
                    // '.' followed by digits. "-12." and "" match; "1.2.3" and "12-" do not.
                    // Partial values such as "-" pass so the user can keep typing.
                    string pattern = $"^[{negSign}{posSign}]?[0-9]*({decimalSeparator}[0-9]*)?$";
                    _ValidInputRegex = new Regex(pattern);
                }
                return _ValidInputRegex;
            }
        }

        public NumberTextBox() {
            LostFocus += OnLostFocus;
            PreviewTextInput += OnPreviewTextInput;
            DataObject.AddPastingHandler(this, OnPaste);
        }

        /// <summary>
        /// Partial input that does not parse, such as "-", is cleared; "1." becomes "1".
        /// </summary>
        private void OnLostFocus(object sender, RoutedEventArgs e) {
            NumberStyles styles = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            if (double.TryParse(Text, styles, CultureInfo.CurrentCulture, out double value)) {
                Text = value.ToString();
            } else {
                Text = string.Empty;
            }
        }

        private void OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
            if (!IsNewInputValid(e.Text)) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pastes that are not text are always refused.
        /// </summary>
        private void OnPaste(object sender, DataObjectPastingEventArgs e) {
            if (e.DataObject.GetDataPresent(DataFormats.Text)) {
                var paste = e.DataObject.GetData(DataFormats.Text) as string;
                if (!IsNewInputValid(paste)) {
                    e.CancelCommand();
                }
            } else {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Rebuilds the text as it would look after the edit. For example, with Text "12", caret at
        /// 1 and nothing selected, input "5" gives "152", which is then checked against the
        /// pattern.
        /// </summary>
        private bool IsNewInputValid(string newInput) {
            if (string.IsNullOrEmpty(newInput)) {
                return true;
            }

            string newTextBoxValue = Text ?? "";
            int caretIndex = CaretIndex;
            int selectedCount = SelectionLength;

            string newText = newTextBoxValue.Remove(caretIndex, selectedCount).Insert(caretIndex, newInput);
            return ValidInputRegex.IsMatch(newText);
        }
    }
}
