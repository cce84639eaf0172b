/*
 * Turns a progress fraction into a StrokeDashArray whose dash covers that share of the
 * circumference of a radius-15 circle. For example, 0.25 gives a dash of about 23.56 and a gap of
 * about 94.25.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace beltetro.ellaLin.Assets.Converters;

public class ProgressToDashArrayConverter : IValueConverter
{
    private const double Radius = 15;
    private const double Circumference = 2 * Math.PI * Radius;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double matches here; an int or null falls through to the default below.
        if (value is double progress)
        {
            // Out-of-range values are clamped, so 1.4 draws a full ring and -0.2 draws none.
            progress = Math.Clamp(progress, 0, 1);

            var dash = Circumference * progress;
            // A gap of one full circumference keeps a second dash from appearing within the same
            // lap.
            var gap  = Circumference;

            return new DoubleCollection { dash, gap };
        }

        // По умолчанию 0% прогресса:
        return new DoubleCollection { 0, Circumference };
    }

    public object ConvertBack(object value, Type targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
