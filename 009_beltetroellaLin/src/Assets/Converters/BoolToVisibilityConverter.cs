/*
 * Maps a bool to Visible or Collapsed, with the Inverse parameter swapping the result; conversion
 * back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class BoolToVisibilityConverter : IValueConverter
    {
        private const string InverseParameter = "Inverse";

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or any non-bool value counts as false, so it ends Collapsed unless inverted.
            var result = value is bool b && b;

            if (parameter is string param && param.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                result = !result;

            // Collapsed rather than Hidden, so a false value frees the element's layout space.
            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
