/*
 * Keeps a locally stored L2TP/PPTP password in sync with a server. After login it fetches the
 * password and broadcasts it as a settings change, and it can also set a new password on the
 * server. Both requests use the same retry loop: each attempt gets its own timeout from the
 * policy, attempts are separated by a retry delay, and once all attempts fail the method returns
 * without broadcasting anything. Initialize must be called before logins trigger the refresh.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers.Protocols;

public class L2TpPptpProvider
{
    /// <summary>
    /// The response body must split on spaces into at least this many parts, and the password is
    /// the third part; for example, "a b secret" yields "secret".
    /// </summary>
    private const int PartsCount = 3;
    private const int SecondsInMinute = 60;

    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;
    /// <summary>
    /// Holds Unix seconds set to one minute after a successful password change; for example, a
    /// change at 1000 stores 1060.
    /// </summary>
    public long DelayAfterChangingPasswordTimeStamp { get; set; }

    public void Initialize()
    {
        // Without this registration, a login never triggers UpdateLocalPasswordAsync.
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
    }

    public async Task UpdateLocalPasswordAsync()
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode", string.Empty);
        // With no selected code, no request is sent and the stored password stays as it is.
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        var formDataBody = new Dictionary<string, string>
        {
            { "code", code },
        };

        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        HttpResponseMessage? response = null;

        // The loop is left early only by break on a success status, and every other path either
        // retries or returns, so any code past the loop has a successful response; this is why
        // response is dereferenced with ! below.
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                var builder = _httpRequestBuilderFactory.Create();
                var timeout = timeoutProvider.GetTimeout(policy, attempt);

                response = await builder
                    .Create()
                    .SetTimeout(timeout)
                    .Post("/api/pptp.php")
                    .WithFormDataBody(formDataBody)
                    .SendAsync();

                if (response.IsSuccessStatusCode)
                {
                    break;
                }

                ServiceLocator.Logger.LogInformation($"UpdateLocalPasswordAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"UpdateLocalPasswordAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            // On the final attempt there is no delay; the method logs and returns, so no settings
            // message is sent.
            if (attempt < policy.MaxAttempts - 1)
            {
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                continue;
            }

            ServiceLocator.Logger.LogError("UpdateLocalPasswordAsync: all retry attempts exhausted");
            return;
        }

        var result = await ResponseParser.DeserializeToStringAsync(response!);

        // An empty body, or one with fewer than three parts, leaves the stored password unchanged.
        if (!string.IsNullOrEmpty(result))
        {
            var parts = result.Split(' ');

            if (parts.Length >= PartsCount)
            {
                var password = parts[2];
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("L2TpPptpPassword", password));
            }
        }
    }

    public async Task ChangePasswordAsync(string newPassword)
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode", null!);
        var formDataBody = new Dictionary<string, string>
        {
            { "code", code },
            { "pass", newPassword },
        };

        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        HttpResponseMessage? response = null;

        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                var builder = _httpRequestBuilderFactory.Create();
                var timeout = timeoutProvider.GetTimeout(policy, attempt);

                response = await builder
                    .Create()
                    .SetTimeout(timeout)
                    .Post("/api/setpass.php")
                    .WithFormDataBody(formDataBody)
                    .SendAsync();

                if (response.IsSuccessStatusCode)
                {
                    break;
                }

                ServiceLocator.Logger.LogInformation($"ChangePasswordAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"ChangePasswordAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            if (attempt < policy.MaxAttempts - 1)
            {
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                continue;
            }

            ServiceLocator.Logger.LogError("ChangePasswordAsync: all retry attempts exhausted");
            return;
        }

        // This line is reached only after the server accepted the new password, so the local
        // setting changes only on success.
        DelayAfterChangingPasswordTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + SecondsInMinute;
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("L2TpPptpPassword", newPassword));
    }

    /// <summary>
    /// Because this handler is async void, an exception escaping it cannot reach the sender, so the
    /// refresh is wrapped in try/catch. Any state other than LoggedIn is ignored.
    /// </summary>
    private async void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState != AuthState.LoggedIn)
        {
            return;
        }

        try
        {
            await UpdateLocalPasswordAsync();
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError($"Failed to update L2TP/PPTP password: {ex.Message}");
        }
    }
}
