/*
 * Requests a change of one setting by key and value; NeedNotify defaults to true and WithError to
 * false.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ChangeSettingsMessage(string key, object value)
{
    public string Key { get; } = key;
    public object Value { get; } = value;
    public bool NeedNotify { get; set; } = true;

    public bool WithError { get; set; }
}
