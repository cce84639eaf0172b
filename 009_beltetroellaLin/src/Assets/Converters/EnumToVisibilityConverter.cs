/*
 * Shows an element when the bound enum value equals a member named in the parameter, or any name
 * in a pipe-separated list, and collapses it otherwise. An Inverse token in the list flips the
 * outcome, and conversion back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace beltetro.ellaLin.Assets.Converters
{
    public sealed class EnumToVisibilityConverter : IValueConverter
    {
        private const string Delimiter = "|";
        private const string InverseParameter = "Inverse";

        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            string? paramString = parameter?.ToString();
            if (string.IsNullOrEmpty(paramString))
                return Visibility.Collapsed;

            Type? enumType = value?.GetType();
            bool result = false;

            // Example: value C with "A|B|Inverse" matches neither name, the Inverse token sets
            // invert, and the element becomes Visible.
            if (paramString.Contains(Delimiter))
            {
                bool invert = false;

                string[] splittedParams = paramString.Split(Delimiter);
                foreach (string splittedParam in splittedParams)
                {
                    if (splittedParam.Equals(InverseParameter, StringComparison.OrdinalIgnoreCase))
                    {
                        invert = true;
                        if (result) break;
                        continue;
                    }

                    // Once a name matches, later names are skipped but the loop goes on, so an
                    // Inverse token after the match is still read.
                    if (!result)
                    {
                        result = enumType?.GetField(splittedParam)?.GetValue(value) is { } fieldVal &&
                                 fieldVal.Equals(value);
                    }
                }

                if (invert)
                    result = !result;
            }
            else
            {
                // A lone name, including "Inverse" without a pipe, is only a member lookup; an
                // unknown name or a null value collapses the element.
                result = enumType?.GetField(paramString)?.GetValue(value) is { } fieldVal &&
                         fieldVal.Equals(value);
            }

            return result ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
