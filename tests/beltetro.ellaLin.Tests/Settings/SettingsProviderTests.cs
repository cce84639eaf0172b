using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Tests.Settings;

public class SettingsProviderTests
{
    private static SettingsProvider Provider()
    {
        SettingsProvider.Instance.Initialize(new Dictionary<string, object> { ["SettingsProviderTests.Initial"] = "eu" });
        return SettingsProvider.Instance;
    }

    [Fact]
    public void SettingWrittenIsReadBack_AndMissingKeysFollowTheDefaultRule()
    {
        var settings = Provider();
        settings.SetSetting(SettingKeys.ProxyHost, "proxy.local");

        Assert.Equal("proxy.local", settings.GetSetting<string>(SettingKeys.ProxyHost));
        Assert.True(settings.SettingExists<string>(SettingKeys.ProxyHost));
        Assert.False(settings.SettingExists<int>(SettingKeys.ProxyHost));
        Assert.Equal(7, settings.GetSetting("missing-int", 7));
        Assert.Throws<KeyNotFoundException>(() => settings.GetSetting<string>("missing-string"));
        Assert.False(settings.TryGetSetting<string>("missing-string", out _));
        Assert.Throws<InvalidOperationException>(() => settings.SetSetting(SettingKeys.ProxyHost, 5));
    }

    [Fact]
    public void MissingValueTypeKey_IsNotReportedAsFound()
    {
        var settings = Provider();

        Assert.False(settings.TryGetSetting<int>("SettingsProviderTests.MissingInt", out var value));
        Assert.Equal(0, value);
    }

    [Fact]
    public void SaveRequestSendsChangeMessage_AndStoreFollowsTheChangedMessage()
    {
        var settings = Provider();
        var recipient = new object();
        ChangeSettingsMessage? sent = null;
        WeakReferenceMessenger.Default.Register<ChangeSettingsMessage>(recipient, (_, m) => sent = m);
        try
        {
            settings.SetSetting(SettingKeys.DnsServer, "8.8.8.8", needSave: true);

            Assert.Equal(SettingKeys.DnsServer, sent?.Key);
            Assert.Equal("8.8.8.8", sent?.Value);
            Assert.False(settings.SettingExists<string>(SettingKeys.DnsServer));

            WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(sent!.Key, sent.Value));
            Assert.Equal("8.8.8.8", settings.GetSetting<string>(SettingKeys.DnsServer));
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
        }
    }
}
