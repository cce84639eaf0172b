using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

/// <summary>
/// Setting keys and text resource keys that MainViewModel reads.
/// </summary>
internal static class Keys
{
    public const string CurrentLanguage = SettingKeys.CurrentLanguage;
    public const string Region = SettingKeys.Region;
    public const string GroupNumber = SettingKeys.GroupNumber;
    public const string SelectedCodeExpires = SettingKeys.SelectedCodeExpires;
    public const string Protocol = SettingKeys.Protocol;

    public const string AttentionString = nameof(AttentionString);
    public const string RegionSettingsCompletedString = nameof(RegionSettingsCompletedString);
    public const string NoInternetAccessString = nameof(NoInternetAccessString);
    public const string OkString = nameof(OkString);
    public const string CopiedString = nameof(CopiedString);
}
