/*
 * Combines several bound values into one bool that is true only when every bool among them is
 * true, and the Inverse parameter negates it; conversion back is not supported.
 */
using System.Globalization;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class BoolToBoolMultiConverter : IMultiValueConverter
    {
        private const string InverseParameter = "Inverse";

        public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            bool result = false;
            // An empty array gives false; otherwise OfType skips non-bool entries, so an array
            // holding no bool at all yields true.
            if (values.Length != 0)
                result = values.OfType<bool>().All(b => b == true);

            if (parameter is string param && param.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                result = !result;

            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
