using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Infrastructure.Utils;
using beltetro.ellaLin.Infrastructure.Utils.Json;
using beltetro.ellaLin.Tests.CoreVpn;
using AppSettings = beltetro.ellaLin.Properties.Settings;

namespace beltetro.ellaLin.Tests.App;

/// <summary>
/// The program's launch lock, its settings store and the helpers beside them; the settings are
/// shared with the VPN tests, hence their collection.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class AppTests
{
    [Fact]
    public async Task Launch_lock_is_taken_without_a_running_instance_and_refused_while_one_listens()
    {
        var savedPort = AppSettings.Default.TcpPort;
        try
        {
            AppSettings.Default.TcpPort = 0;
            Assert.True(new SingleInstanceAppLock().TryAcquireExclusiveLock([]));

            // The first instance listens on the loopback port it stored; a second start asks it to
            // show itself and gives way.
            using var first = new TcpListener(IPAddress.Loopback, 0);
            first.Start();
            AppSettings.Default.TcpPort = (ushort)((IPEndPoint)first.LocalEndpoint).Port;
            var received = Task.Run(async () =>
            {
                using var client = await first.AcceptTcpClientAsync();
                using var reader = new StreamReader(client.GetStream());
                return await reader.ReadLineAsync();
            });

            Assert.False(new SingleInstanceAppLock().TryAcquireExclusiveLock([]));
            Assert.Equal("activate", await received.WaitAsync(TimeSpan.FromSeconds(5)));

            // Once the first instance is gone, the stored port refuses and the lock is free again.
            first.Stop();
            Assert.True(new SingleInstanceAppLock().TryAcquireExclusiveLock([]));
        }
        finally
        {
            AppSettings.Default.TcpPort = savedPort;
        }
    }

    [Fact]
    public void A_setting_written_by_key_is_saved_and_read_back_after_a_reload()
    {
        try
        {
            Assert.True(SettingsProvider.TryWriteSettingToStorage("ProxyHost", "proxy.test"));
            Assert.Equal("proxy.test", AppSettings.Default.ProxyHost);
            Assert.Equal("proxy.test", SettingsProvider.ReadSettingFromStorage<string>("ProxyHost"));
        }
        finally
        {
            SettingsProvider.TryWriteSettingToStorage("ProxyHost", string.Empty);
        }
    }

    [Fact]
    public void Importing_an_older_version_removes_that_version_folder_and_keeps_the_current_one()
    {
        CoreVpnSetup.Ensure();
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "beltetro.ellaLin_3.0");
        var rootExisted = Directory.Exists(root);
        var install = Path.Combine(root, "beltetro.ellaLin_Tests");
        var current = Path.GetFileName(Path.GetDirectoryName(
            System.Configuration.ConfigurationManager.OpenExeConfiguration(
                System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath))!;
        var older = Path.Combine(install, "0.0.0.1");
        try
        {
            Directory.CreateDirectory(older);
            Directory.CreateDirectory(Path.Combine(install, current));
            File.WriteAllText(Path.Combine(older, "user.config"), "<configuration />");
            File.WriteAllText(Path.Combine(install, current, "user.config"), "<configuration />");

            Assert.True(SettingsProvider.Instance.CopySettingsFromPreviousVersion());
            Assert.False(Directory.Exists(older));
            Assert.True(File.Exists(Path.Combine(install, current, "user.config")));
        }
        finally
        {
            Directory.Delete(rootExisted ? install : root, true);
        }
    }

    [Fact]
    public void Secrets_are_the_code_and_the_two_passwords_and_plain_or_broken_values_pass_as_plain()
    {
        Assert.True(SettingsSecretProtector.IsSensitive("SelectedCode"));
        Assert.True(SettingsSecretProtector.IsSensitive("ProxyAuthenticationPassword"));
        Assert.True(SettingsSecretProtector.IsSensitive("L2TpPptpPassword"));
        Assert.False(SettingsSecretProtector.IsSensitive("selectedcode"));
        Assert.False(SettingsSecretProtector.IsSensitive("UserEmail"));

        Assert.Equal("legacy-plain", SettingsSecretProtector.Unprotect("legacy-plain"));
        Assert.Equal(string.Empty, SettingsSecretProtector.Unprotect("dpapi:v1:not base64!"));
        Assert.Equal("dpapi:v1:AAAA", SettingsSecretProtector.Protect("dpapi:v1:AAAA"));

        // DPAPI exists on Windows only.
        if (OperatingSystem.IsWindows())
        {
            var stored = SettingsSecretProtector.Protect("CODE-123");
            Assert.StartsWith("dpapi:v1:", stored);
            Assert.DoesNotContain("CODE-123", stored);
            Assert.Equal("CODE-123", SettingsSecretProtector.Unprotect(stored));
        }
    }

    private sealed record Stamp([property: JsonConverter(typeof(LongFromStringConverter))] long? Value);

    [Theory]
    [InlineData("\"1700000000\"", 1700000000L)]
    [InlineData("1700000000", 1700000000L)]
    [InlineData("\"soon\"", null)]
    [InlineData("null", null)]
    public void Long_reads_from_a_quoted_or_plain_number_and_anything_else_as_null(string json, long? expected)
    {
        var stamp = JsonSerializer.Deserialize<Stamp>($"{{\"Value\":{json}}}")!;

        Assert.Equal(expected, stamp.Value);
        if (expected is not null)
            Assert.Equal("{\"Value\":1700000000}", JsonSerializer.Serialize(stamp));
    }

    [Fact]
    public void Group_is_one_of_ten_and_the_same_for_one_machine_id()
    {
        if (OperatingSystem.IsWindows())
        {
            var group = GroupIdentifier.GetGroup();
            Assert.InRange(group, 0, 9);
            Assert.Equal(group, GroupIdentifier.GetGroup());
        }

        // The machine id is read from the Windows registry; the bucket rule is checked on ids.
        var bucket = typeof(GroupIdentifier).GetMethod("GetHashValue", BindingFlags.NonPublic | BindingFlags.Static)!;
        var groups = Enumerable.Range(0, 50)
            .Select(i => (int)bucket.Invoke(null, [new Guid(i, 0, 0, new byte[8]).ToString(), 10])!)
            .ToList();

        Assert.All(groups, g => Assert.InRange(g, 0, 9));
        Assert.True(groups.Distinct().Count() > 5);
        Assert.Equal(groups[7], (int)bucket.Invoke(null, [new Guid(7, 0, 0, new byte[8]).ToString(), 10])!);
    }
}
