using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Tests.CoreVpn;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

/// <summary>
/// Sign-in by e-mail and PIN. The sign-in by code (CheckCodeAsync, AuthorizeAsync) reads WPF
/// resources before its request, so it is not run here.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class AuthServiceTests
{
    private const string Email = "user@example.com";
    private const string Form = "email=user%40example.com";

    public AuthServiceTests() => CoreVpnSetup.Ensure();

    [Fact]
    public async Task A_good_pin_is_traded_for_a_key_whose_codes_are_listed_and_saved_after_a_retried_answer()
    {
        var codesAsked = 0;
        using var api = new LocalApi(path => path switch
        {
            "/api/confirmation.php" => (200, "OK"),
            "/api/new_key.php" => (200, "KEY9"),
            // The first answer fails and the service asks again through a new builder.
            _ => ++codesAsked == 1 ? (503, "busy")
                : (200, """[{"code":"111","activated":"1000000","duration":2592000},{"code":"222","days":5}]"""),
        });
        var file = Path.Combine(Constants.AppDataVersionFolder, "data");
        var saved = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            var auth = ServiceLocator.AuthService;
            await auth.SendCodeToEmailAsync(Email);
            Assert.True(await auth.CheckPinCodeAsync("1234", Email, isNewEmail: true));

            Assert.Equal(
                [$"POST /api/confirmation.php {Form}", $"POST /api/new_key.php {Form}&code=1234&out=xml",
                 $"POST /api/get_codes.php?out=js&v2 {Form}&key=KEY9", $"POST /api/get_codes.php?out=js&v2 {Form}&key=KEY9"],
                api.Requests);
            Assert.Equal(Email, SettingsProvider.Instance.GetSetting<string>("UserEmail"));
            // The selected code the server did not name stays listed after the server's codes.
            Assert.Equal(["111", "222", "CODE1"], auth.AvailableCodes.Select(c => c.Code));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_000_000 + 2_592_000), auth.AvailableCodes[0].ExpiresAt);
            Assert.Equal(["111", "222", "CODE1"], JsonFileHelper.ReadJson<List<ActivationCode>>(Constants.AppDataVersionFolder, "data")!.Select(c => c.Code));
        }
        finally
        {
            if (saved == null) File.Delete(file);
            else File.WriteAllBytes(file, saved);
        }
    }

    [Fact]
    public async Task A_pin_the_server_refuses_gives_InvalidPinCode_and_asks_for_no_codes()
    {
        using var api = new LocalApi(_ => (200, "NOTFOUND"));
        var auth = ServiceLocator.AuthService;
        var before = auth.AvailableCodes.ToList();
        var errors = new List<AuthErrorCode>();
        EventHandler<AuthErrorCode> onError = (_, code) => errors.Add(code);
        auth.ErrorCodeChanged += onError;
        try
        {
            Assert.False(await auth.CheckPinCodeAsync("0000", Email, isNewEmail: true));

            Assert.Equal([$"POST /api/new_key.php {Form}&code=0000&out=xml"], api.Requests);
            Assert.Equal([AuthErrorCode.InvalidPinCode], errors);
            Assert.Equal(before, auth.AvailableCodes);
        }
        finally
        {
            auth.ErrorCodeChanged -= onError;
        }
    }
}
