/*
 * Picks the editor template for an input row from its declared type, checking string, then number,
 * then boolean; rows of another type, and items that are not InputItem, fall back to the base
 * selector.
 */
namespace Galsatec.UI.Mash {
    using System.Windows;
    using System.Windows.Controls;

    public class InputTypeTemplateSelector : DataTemplateSelector {
        public DataTemplate StringTemplate { get; set; }
        public DataTemplate NumberTemplate { get; set; }
        public DataTemplate BooleanTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            if (item is InputItem inputItem) {
                if (inputItem.IsStringType) return StringTemplate;
                if (inputItem.IsNumberType) return NumberTemplate;
                if (inputItem.IsBooleanType) return BooleanTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
