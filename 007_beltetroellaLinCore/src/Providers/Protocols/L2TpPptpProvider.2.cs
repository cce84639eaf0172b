/*
 * Keeps the locally stored L2TP/PPTP password in step with the server by posting the selected code
 * to two endpoints. One endpoint reads the current password and the other sets a new one. Both
 * calls share the same retry loop, with a timeout and delay for each attempt taken from the Init
 * retry policy. On success each call broadcasts a ChangeSettingsMessage rather than writing
 * settings directly. Initialize must run first, because the automatic refresh happens only when an
 * auth-state message reports VpnConnect.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Exceptions;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers.Protocols;

public class L2TpPptpProvider
{
    private const int PartsCount = 3;
    private const int SecondsInMinute = 60;

    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory 
        = ServiceLocator.HttpRequestBuilderFactory;

    /// <summary>
    /// Unix time in seconds; ChangePasswordAsync sets it to one minute after a successful change,
    /// and nothing in this class reads it.
    /// </summary>
    public long DelayAfterChangingPasswordTimeStamp {get; set; }
        
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
    }

    public async Task UpdateLocalPasswordAsync()
    {
        var code = SettingsProvider.Instance.GetSetting("SelectedCode", string.Empty);
        // Without a selected code no request is sent and the stored password stays as it is.
        if (string.IsNullOrWhiteSpace(code)) return;

        var formDataBody = new Dictionary<string, string> { { "code", code } };
        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;

        HttpResponseMessage? response = null;
        // Each attempt either breaks on a 2xx reply or logs the status code or exception and falls
        // through to the delay-or-give-up step below.
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                response = await _httpRequestBuilderFactory.Create()
                    .Create()
                    .SetTimeout(timeoutProvider.GetTimeout(policy, attempt))
                    .Post("/api/pptp.php")
                    .WithFormDataBody(formDataBody)
                    .SendAsync();
                if (response.IsSuccessStatusCode) break;
                ServiceLocator.Logger.LogInformation($"UpdateLocalPasswordAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"UpdateLocalPasswordAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            // Delays happen only between attempts; after the final failure the method returns, so
            // no settings message is sent.
            if (attempt < policy.MaxAttempts - 1)
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            else
            {
                ServiceLocator.Logger.LogError("UpdateLocalPasswordAsync: all retry attempts exhausted");
                return;
            }
        }

        // Reached only through the break, so response holds a successful reply here.
        var result = await ResponseParser.DeserializeToStringAsync(response!);
        if (!string.IsNullOrEmpty(result))
        {
            // The reply is split on single spaces and the third token is taken, so a reply like "x
            // y z" gives the password "z"; fewer than three tokens leaves the setting unchanged.
            var parts = result.Split(' ');
            if (parts.Length >= PartsCount)
            {
                var l2TpPptpPassword = parts[2];
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("L2TpPptpPassword", l2TpPptpPassword));
            }
        }
    }

    public async Task ChangePasswordAsync(string newPassword)
    {
        var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
        var formDataBody = new Dictionary<string, string>()
        {
            { "code", code }, { "pass", newPassword }
        };

        var policy = RetryTimeoutProvider.Init;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        HttpResponseMessage? response = null;
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            try
            {
                response = await _httpRequestBuilderFactory.Create()
                    .Create()
                    .SetTimeout(timeoutProvider.GetTimeout(policy, attempt))
                    .Post("/api/setpass.php")
                    .WithFormDataBody(formDataBody)
                    .SendAsync();
                if (response.IsSuccessStatusCode) break;
                ServiceLocator.Logger.LogInformation($"ChangePasswordAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)response.StatusCode}");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"ChangePasswordAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {ex.Message}");
            }

            if (attempt < policy.MaxAttempts - 1)
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
            else
            {
                ServiceLocator.Logger.LogError("ChangePasswordAsync: all retry attempts exhausted");
                return;
            }
        }

        // Only a successful reply gets this far; for example, a change at 1000 stores 1060.
        DelayAfterChangingPasswordTimeStamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + SecondsInMinute;

        // The new password is broadcast only after the server has accepted it.
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("L2TpPptpPassword", newPassword));
    }
        
    /// <summary>
    /// Messenger handlers return void, so this handler is async void and catches any exception
    /// itself instead of letting it escape unobserved.
    /// </summary>
    private async void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        if (message.CurrentState == AuthState.VpnConnect)
        {
            try
            {
                await UpdateLocalPasswordAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError("Failed to update L2TP/PPTP password: " + ex.Message);
            }
        }
    }
}
