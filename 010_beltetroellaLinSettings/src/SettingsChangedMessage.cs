/*
 * Reports a setting's new value, which SettingsProvider copies into its dictionary; WithError
 * defaults to false.
 */
namespace beltetro.ellaLin.Settings;

public class SettingsChangedMessage(string key, object value, bool withError = false)
{
    public string Key { get; } = key;
    public object Value { get; } = value;
    public bool WithError { get; set; } = withError;
}
