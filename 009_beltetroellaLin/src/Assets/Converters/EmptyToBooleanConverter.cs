/*
 * Turns a string or int into a has-content bool and optionally negates it via the Inverse
 * parameter; conversion back is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class EmptyToBooleanConverter : IValueConverter
    {
        private const string InverseParameter = "Inverse";

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Whitespace-only strings, zero or negative ints, null and every other type give
            // false; for example "  " gives false and 3 gives true.
            bool result = value switch
            {
                string str => !string.IsNullOrWhiteSpace(str),
                int i => i > 0,
                _ => false
            };

            if (parameter is string param &&
                param.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                result = !result;

            return result;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
