/*
 * Shows an element when the bound value has content and collapses it otherwise, with the Inverse
 * parameter flipping that; conversion back is not supported.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class EmptyToVisibilityConverter : IValueConverter
    {
        private const string InverseParameter = "Inverse";

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Unlike the boolean variant, any non-null value of an unlisted type counts as
            // present; an empty collection, a whitespace string, a non-positive int or null counts
            // as empty.
            bool result = value switch
            {
                string str => !string.IsNullOrWhiteSpace(str),
                ICollection col => col.Count > 0,
                int i => i > 0,
                null => false,
                _ => true
            };

            if (parameter is string param &&
                param.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                result = !result;

            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
