/*
 * Wraps one mashlet input for editing, exposing its name, a text value and, for boolean inputs, a
 * bool kept in step with that text. The type flags let a template selector pick an editor, and
 * change notifications keep bound controls current. Two icon TextBlocks supply the checked and
 * unchecked switch visuals.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Galsatec.Managers.MaSH;
using Galsatec.Settings;

namespace Galsatec.UI.Mash {

    public class InputItem : INotifyPropertyChanged {

        public MashletInput Input { get; private set; }

        public string Name { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the text actually changes; writing Value never updates
        /// BoolValue, so syncing runs only from BoolValue to Value.
        /// </summary>
        public string Value {
            get { return _Value; }
            set {
                if (_Value != value) {
                    _Value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
        private string _Value = string.Empty;

        private bool _BoolValue;
        public bool BoolValue {
            get { return _BoolValue; }
            set {
                if (_BoolValue != value) {
                    _BoolValue = value;
                    // Stores the text in lowercase, so true becomes "true"; this also raises a
                    // Value change before the BoolValue one.
                    Value = value.ToString().ToLowerInvariant();
                    OnPropertyChanged(nameof(BoolValue));
                }
            }
        }

        public bool IsStringType => Input.Type == MashletInputType.String;
        public bool IsNumberType => Input.Type == MashletInputType.Number;
        public bool IsBooleanType => Input.Type == MashletInputType.Boolean;

        public InputItem(Mashlet mashlet, MashletInput input) {
            Input = input;
            Name = input.Name ?? string.Empty;
            Value = input.Value ?? string.Empty;

            // bool.TryParse ignores case, so "True" or "true" set the flag, while any other text
            // leaves it false and Value keeps that text. The field is set directly, so Value is
            // not rewritten.
            if (IsBooleanType && 
                bool.TryParse(Value, out bool val)) {

                _BoolValue = val;
            }
        }

        /// <summary>
        /// Each read builds a new TextBlock, so separate consumers never share one element.
        /// </summary>
        public TextBlock CheckedStyle {
            get {
                var block = new TextBlock {
                    Style = SystemSettings.Styles.FontAwesomeSwitch,
                    Foreground = SystemSettings.Brushes.WhiteBrush,
                    Text = FontAwesomeIcons.CheckCircle
                };
                return block;
            }
        }

        public static TextBlock UncheckedStyle {
            get {
                var block = new TextBlock {
                    Style = SystemSettings.Styles.FontAwesomeSwitch,
                    Foreground = SystemSettings.Brushes.GrayBrush,
                    Text = FontAwesomeIcons.Circle
                };
                return block;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
