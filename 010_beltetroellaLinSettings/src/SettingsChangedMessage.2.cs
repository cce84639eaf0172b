/*
 * Carries one setting's key and new value; SettingsProvider overwrites its entry on receipt.
 */
namespace beltetro.ellaLin.Settings;

public class SettingsChangedMessage(string key, object value, bool withError = false)
{
    public string Key { get; } = key;

    public object Value { get; } = value;

    public bool WithError { get; set; } = withError;
}
