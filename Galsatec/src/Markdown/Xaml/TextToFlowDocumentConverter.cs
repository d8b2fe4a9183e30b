/*
 * One-way WPF binding converter that turns a bound string into the result of a Markdown Transform
 * call. It uses the Markdown set on its dependency property, or, when none is set, a default
 * instance created lazily for this converter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Markdown.Xaml
{
    public class TextToFlowDocumentConverter : DependencyObject, IValueConverter
    {
        public static readonly DependencyProperty MarkdownProperty =
            DependencyProperty.Register("Markdown", typeof(Markdown), typeof(TextToFlowDocumentConverter),
                new PropertyMetadata(null));

        public Markdown Markdown
        {
            get { return (Markdown) GetValue(MarkdownProperty); }
            set { SetValue(MarkdownProperty, value); }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            // A non-string value makes this cast throw InvalidCastException.
            var text = (string) value;

            return (Markdown ?? mMarkdown.Value).Transform(text);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack always throws, so bindings using this converter must be one-way.
            throw new NotImplementedException();
        }

        private readonly Lazy<global::Markdown.Xaml.Markdown> mMarkdown = new Lazy<Markdown>(() => new Markdown());
    }
}
