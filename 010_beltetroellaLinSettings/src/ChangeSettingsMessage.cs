/*
 * Carries a setting key and a requested new value; NeedNotify starts true and WithError starts
 * false.
 */
namespace beltetro.ellaLin.Settings;

public class ChangeSettingsMessage(string key, object value)
{
    public string Key { get; } = key;
    public object Value { get; } = value;
    public bool NeedNotify { get; set; } = true;
    public bool WithError { get; set; }
}
