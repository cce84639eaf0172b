/*
 * Formats an int as the count followed by a server noun chosen by the app's current-language
 * setting. English uses the singular only for exactly 1. Russian picks among three forms by the
 * last one or two digits. Any non-int value yields "No servers".
 */
using System.Globalization;
using System.Windows.Data;
using beltetro.ellaLin.Properties;

namespace beltetro.ellaLin.Assets.Converters;

public class ServerCountCaseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int count)
        {
            String word = GetServerWord(count);

            return $"{count} {word}";
        }

        return "No servers";
    }

    private String GetServerWord(int count)
    {
        var lastDigit = count % 10;
        var lastTwoDigits = count % 100;

        // исключения для чисел вида 11–19
        if (lastTwoDigits is >= 11 and <= 14)
            return Properties.Settings.Default.CurrentLanguage == "en" ? "servers" : "серверов";

        // In English, every count except exactly 1 gets "servers", including 0 and 21.
        if (Properties.Settings.Default.CurrentLanguage == "en")
            return count == 1 ? "server" : "servers";

        // Traced: 21 gives "сервер", 3 gives "сервера", 15 gives "серверов", and 12 is caught
        // earlier. A negative count gives a negative last digit, so it falls to the default.
        return lastDigit switch
        {
            1 => "сервер",
            2 or 3 or 4 => "сервера",
            _ => "серверов"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
