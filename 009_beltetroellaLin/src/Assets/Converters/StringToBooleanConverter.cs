using System.Globalization;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    /// <summary>
    /// True when the bound text equals the parameter, such as a language code. Checking writes the
    /// parameter back; unchecking writes nothing.
    /// </summary>
    public sealed class StringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value?.ToString() == parameter?.ToString();
        }

        public object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is true ? parameter : Binding.DoNothing;
        }
    }
}
