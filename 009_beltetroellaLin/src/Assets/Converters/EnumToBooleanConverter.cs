/*
 * Tests whether an enum value matches member names listed in the converter parameter, and writes
 * the parameter back when the bound control turns true. Each name is looked up with GetField on
 * the value's enum type, and that field's value is compared with the bound value. A pipe-separated
 * list matches any listed name, and an Inverse token negates the result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class EnumToBooleanConverter : IValueConverter
    {
        private const string Delimiter = "|";
        private const string InverseParameter = "Inverse";
        private const string WithoutBackParameter = "WithoutBack";

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string? paramString = parameter?.ToString();
            if (string.IsNullOrEmpty(paramString))
                return false;

            Type? enumType = value?.GetType();
            bool result = false;

            // Inverse works only in this pipe form; a lone "Inverse" parameter is looked up as a
            // member name.
            if (paramString.Contains(Delimiter))
            {
                bool invert = false;

                // Pre-scanned so that a match breaks early only when the parameter contains no
                // Inverse text at all.
                bool inverse = paramString.Contains(InverseParameter, StringComparison.OrdinalIgnoreCase);

                string[] splittedParams = paramString.Split(Delimiter);
                foreach (string splittedParam in splittedParams)
                {
                    if (splittedParam.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                    {
                        invert = true;
                        if (result) break;
                        continue;
                    }

                    if (!result)
                    {
                        result = enumType?.GetField(splittedParam)?.GetValue(value) is { } fieldVal &&
                                 fieldVal.Equals(value);
                        if (result && !inverse) break;
                    }
                }

                if (invert)
                    result = !result;
            }
            else
            {
                result = enumType?.GetField(paramString)?.GetValue(value) is { } fieldVal &&
                         fieldVal.Equals(value);
            }

            return result;
        }

        public object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (parameter is string param &&
                param.Contains(WithoutBackParameter, StringComparison.OrdinalIgnoreCase))
                return Binding.DoNothing;

            // False writes nothing back; true returns the parameter object itself as the new
            // source value.
            if (!(bool)value)
                return Binding.DoNothing;

            return parameter;
        }
    }
}
