/*
 * Keeps a VPN session tied to the user's access code and to network availability, reacting to
 * messenger events. Tunnel state changes start or cancel a cancellable authorization loop, which
 * posts the code and stores the returned auth token. CheckExpirationCodeAsync is meant to be
 * called repeatedly: it compares the stored expiry locally and asks the server only every few
 * hours, and an expired code signs the user out and disconnects. Network changes are debounced,
 * and a loss is confirmed by re-probes before the tunnel is torn down. The torn-down server is
 * remembered in _lastConnectedServer so that a returning network can request an immediate
 * reconnect. SubscribeEvents must be called before any of the handlers run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using Application = System.Windows.Application;
using System.Windows.Controls;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Helpers;

namespace beltetro.ellaLin.Core.Services;

public class VpnConnectService
{
    /// <summary>
    /// Declared but not read by any member below.
    /// </summary>
    private const int MaxSecondsInMinute = 60;
    /// <summary>
    /// Reconnect target recorded only when a confirmed network loss tears the tunnel down; every
    /// read-and-clear goes through Interlocked.Exchange, so only one caller can take a given value.
    /// </summary>
    private Server? _lastConnectedServer;
    /// <summary>
    /// Owned by StartAuthorizeLoop and CancelAuthorizeLoop; null whenever no authorization loop is
    /// running.
    /// </summary>
    private CancellationTokenSource? _authorizeCancellationTokenSource;
    /// <summary>
    /// Written only by OnAuthStateChanged; until the first message arrives it holds the enum's
    /// default, and CheckExpirationCodeAsync does nothing unless it is Authorized.
    /// </summary>
    private AuthState _currentAuthState;
    /// <summary>
    /// Token source of the newest network change; swapping in a new one cancels the previous
    /// handler's wait.
    /// </summary>
    private CancellationTokenSource? _networkChangeDebounceCts;

    // Local check runs every 2 seconds, remote check once in 3-4 hours.
    private static readonly TimeSpan LocalCheckInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Both bounds feed GetNextRemoteCheckInterval, which picks a random point between them.
    /// </summary>
    private static readonly TimeSpan RemoteCheckIntervalMin = TimeSpan.FromHours(3);
    private static readonly TimeSpan RemoteCheckIntervalMax = TimeSpan.FromHours(4);

    // How long a network status change must remain stable before the reconnect logic
    // reacts to it. Adapters may flap during teardown/reconfiguration; the change of
    // state is an event, not a fact.
    private static readonly TimeSpan NetworkStabilizationDelay = TimeSpan.FromSeconds(10);

    // Re-probe count and delay before tearing the tunnel down on a network loss.
    private static readonly TimeSpan NetworkLossReprobeDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// With a 2-second delay between probes, 3 attempts add about 4 seconds of waiting on top of
    /// the probes themselves.
    /// </summary>
    private const int NetworkLossReprobeAttempts = 3;

    private readonly IVpnService _vpnService = ServiceLocator.VpnService;
    private readonly IHttpRequestBuilderFactory _httpRequestBuilderFactory = ServiceLocator.HttpRequestBuilderFactory;

    /// <summary>
    /// Keeps CheckExpirationCodeAsync from overlapping itself; a second caller skips rather than
    /// waits.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// MinValue makes the first call run both the local and the remote check at once.
    /// </summary>
    private DateTimeOffset _nextLocalCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _nextRemoteCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Separate from _semaphore: it serializes only the stabilized network handlers, which wait for
    /// it instead of skipping.
    /// </summary>
    private readonly SemaphoreSlim _networkChangeLock = new(1, 1);

    /// <summary>
    /// Registers the handlers with the weak messenger, so this instance does not keep itself alive
    /// through the registration.
    /// </summary>
    public void SubscribeEvents()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
    }

    /// <summary>
    /// Posts the selected code and stores the auth token from the response cookie, retrying under
    /// the Authorize policy while the tunnel stays connected. It returns quietly if there is no
    /// code or no endpoint.
    /// </summary>
    public async Task AuthorizeAsync(CancellationToken cancellationToken = default)
    {
        var code = SettingsProvider.Instance.GetSetting<string?>("SelectedCode", null);
        if (string.IsNullOrWhiteSpace(code))
            return;
        var authUrl = VpnApiEndpointResolver.GetVpnCpUri();
        if (authUrl == null)
            return;
        // Only the scheme and authority are kept; the request path is fixed to /api.php below.
        var authBaseUrl = authUrl.GetLeftPart(UriPartial.Authority);
        var formData = new Dictionary<string, string>
        {
            { "c", code }
        };

        ServiceLocator.Logger.LogInformation($"Starting VPN authorization via {authBaseUrl}.");

        var policy = RetryTimeoutProvider.Authorize;
        var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
        for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Authorization is meaningful only inside the tunnel; leaving the loop here also skips
            // the failure report after the loop, because that report checks the same state.
            if (_vpnService.CurrentState != VpnState.Connected)
                break;
            // The first attempt is silent; from the second on, the UI is told the 1-based attempt
            // number, such as 2 of the policy maximum.
            if (attempt > 0)
            {
                WeakReferenceMessenger.Default.Send(new RequestRetryAttemptMessage(
                    attempt + 1, policy.MaxAttempts, string.Empty, true, false, RequestRetryType.PrimaryNetwork));
            }

            try
            {
                using var requestBuilder = _httpRequestBuilderFactory.Create();
                // The timeout is asked for per attempt, so the policy can lengthen it for later
                // tries.
                var timeout = timeoutProvider.GetTimeout(policy, attempt);
                using var responseObj = await requestBuilder
                    .Create()
                    .WithDomain(authBaseUrl)
                    .SetTimeout(timeout)
                    .Post("/api.php")
                    .WithFormDataBody(formData)
                    .SendAsync(cancellationToken);

                // A non-success status is only logged; control falls through to the retry delay.
                if (!responseObj.IsSuccessStatusCode)
                {
                    var content = await responseObj.Content.ReadAsStringAsync(cancellationToken);
                    ServiceLocator.Logger.LogInformation(
                        $"VPN authorization attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)responseObj.StatusCode}");
                }
                else
                {
                    // Any success status ends the method at the return below, whether or not a
                    // usable token was found.
                    var hasAuthCookie = responseObj.Headers.TryGetValues("Set-Cookie", out var setCookies);
                    if (hasAuthCookie && setCookies != null)
                    {
                        // Only the first Set-Cookie header is searched, split on ';' into
                        // segments, keeping the first segment that starts with "auth". For
                        // example, "auth=xyz; path=/" yields "auth=xyz" and the token "xyz".
                        var authString = setCookies.FirstOrDefault()?.Split(';')
                            .ToList().Find(x => x.StartsWith("auth"));
                        if (authString != null)
                        {
                            var index = authString.IndexOf('=');
                            if (index >= 0)
                            {
                                var authToken = authString.Substring(index + 1);
                                if (!string.IsNullOrWhiteSpace(authToken))
                                {
                                    // The token is saved before the private IP refresh, so that
                                    // refresh runs with the new token in place.
                                    SettingsProvider.Instance.SetSetting("AuthToken", authToken, false);
                                    await ServiceLocator.IpService.UpdatePrivateIpsAsync();
                                }
                            }
                        }
                    }
                    return;
                }
            }
            catch (Exception e) when (e is TaskCanceledException or OperationCanceledException or TimeoutException)
            {
                // A cancellation of the caller's token ends the loop silently; a timeout or
                // cancelled request without it counts as a failed attempt.
                if (cancellationToken.IsCancellationRequested)
                    return;
                ServiceLocator.Logger.LogError(
                    $"VPN authorization attempt {attempt + 1}/{policy.MaxAttempts} via {authBaseUrl}: {e.Message}");
            }
            catch (Exception e)
            {
                ServiceLocator.Logger.LogError(
                    $"VPN authorization attempt {attempt + 1}/{policy.MaxAttempts} via {authBaseUrl}: {e.Message}");
            }

            // No delay after the last attempt. The delay honors the token, so cancelling during it
            // ends the method with an OperationCanceledException.
            if (attempt < policy.MaxAttempts - 1)
            {
                await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt), cancellationToken);
            }
        }

        // Failure is reported only if the loop ran out of attempts while still connected and not
        // cancelled.
        if (!cancellationToken.IsCancellationRequested && _vpnService.CurrentState == VpnState.Connected)
        {
            WeakReferenceMessenger.Default.Send(new RequestRetryAttemptMessage(-1, -1, string.Empty, true, true, RequestRetryType.PrimaryNetwork));
            ServiceLocator.Logger.LogError(
                $"VPN authorization failed after {policy.MaxAttempts} attempts via {authBaseUrl}.");
        }
    }

    /// <summary>
    /// Two-tier expiry check. Every 2 seconds at most it compares the stored expiry with the clock.
    /// The remote check runs when _nextRemoteCheck has passed, and only OK or EXPIRED answers move
    /// that time forward, so other answers or failed requests are retried on the next call.
    /// </summary>
    public async Task CheckExpirationCodeAsync()
    {
        if (_currentAuthState != AuthState.Authorized)
            return;

        // A zero timeout makes this a try-lock: a concurrent call returns at once instead of
        // queuing.
        if (!await _semaphore.WaitAsync(0))
            return;

        try
        {
            var code = SettingsProvider.Instance.GetSetting<string>("SelectedCode", string.Empty);
            if (string.IsNullOrWhiteSpace(code))
                return;

            var now = DateTimeOffset.Now;

            // Local comparison of SelectedCodeExpires once every 2 seconds.
            if (now >= _nextLocalCheck)
            {
                // The next local slot is set before the comparison, so an expired result does not
                // cause a recheck within the interval.
                _nextLocalCheck = now + LocalCheckInterval;

                var expiration = SettingsProvider.Instance.GetSetting<ulong>("SelectedCodeExpires", 0);
                // Zero means no known expiry and is skipped. For example, with now at 1,000,000
                // and a stored 999,990, the code is treated as expired.
                if (expiration > 0 && (long)expiration < now.ToUnixTimeSeconds())
                {
                    await HandleExpiredCodeAsync();
                    return;
                }
            }

            // Remote check once in 3-4 hours.
            if (now < _nextRemoteCheck)
                return;

            var formData = new Dictionary<string, string>
            {
                { "code", code }
            };

            var policy = RetryTimeoutProvider.Background;
            var timeoutProvider = ProviderLocator.RetryTimeoutProvider;
            HttpResponseMessage? responseObj = null;
            // responseObj holds the last response after the loop: the first successful one, or the
            // last failure, or null if every attempt threw.
            for (var attempt = 0; attempt < policy.MaxAttempts; attempt++)
            {
                try
                {
                    using var requestBuilder = ServiceLocator.HttpRequestBuilderFactory.Create();
                    var timeout = timeoutProvider.GetTimeout(policy, attempt);
                    // No domain is set here, unlike in AuthorizeAsync, and no cancellation token
                    // is passed.
                    responseObj = await requestBuilder
                        .Create()
                        .SetTimeout(timeout)
                        .Post("/api/vpn_check_code.php?count_sessions&out=js")
                        .WithFormDataBody(formData)
                        .SendAsync();

                    if (responseObj.IsSuccessStatusCode)
                        break;

                    ServiceLocator.Logger.LogInformation(
                        $"CheckExpirationCodeAsync attempt {attempt + 1}/{policy.MaxAttempts}: HTTP {(int)responseObj.StatusCode}");
                }
                catch (Exception e)
                {
                    ServiceLocator.Logger.LogError(
                        $"CheckExpirationCodeAsync attempt {attempt + 1}/{policy.MaxAttempts} failed: {e.Message}");
                }

                if (attempt < policy.MaxAttempts - 1)
                {
                    await Task.Delay(timeoutProvider.GetRetryDelay(policy, attempt));
                }
                else
                {
                    // Skip this cycle; the periodic task retries later.
                    ServiceLocator.Logger.LogInformation("CheckExpirationCodeAsync: all retry attempts exhausted");
                }
            }

            try
            {
                if (responseObj != null && responseObj.IsSuccessStatusCode)
                {
                    var responseObject = await ResponseParser.DeserializeAsync<CodeCheckResponse>(responseObj);
                    if (responseObject?.Result?.Equals("OK", StringComparison.InvariantCultureIgnoreCase) ?? false)
                    {
                        // Only a definite answer pushes the next remote check 3 to 4 hours ahead.
                        _nextRemoteCheck = now + GetNextRemoteCheckInterval();

                        // Converts the seconds remaining into an absolute Unix time, clamped at 0.
                        // A result of 0 is the same value HandleExpiredCodeAsync writes, so the
                        // local check then ignores it.
                        var expiresUnixSeconds = (ulong)Math.Max(
                            0,
                            now.ToUnixTimeSeconds() + responseObject.TimeRemaining);

                        // The expiry is sent as a message rather than written directly, so a
                        // settings handler performs the update.
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                            "SelectedCodeExpires",
                            expiresUnixSeconds));

                        return;
                    }

                    // Any other result leaves _nextRemoteCheck alone, so the next call repeats the
                    // remote check.
                    if (responseObject?.Result?.Equals("EXPIRED", StringComparison.OrdinalIgnoreCase) ?? false)
                    {
                        _nextRemoteCheck = now + GetNextRemoteCheckInterval();
                        await HandleExpiredCodeAsync();
                    }
                }
            }
            finally
            {
                // The response is disposed on every path, including when parsing throws.
                responseObj?.Dispose();
            }
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Order matters: the expiry is cleared, the window shown and the session ended before
    /// sign-out. Navigation then lands on the login page, and the dialog runs last on the UI
    /// context without being awaited by this method.
    /// </summary>
    private async Task HandleExpiredCodeAsync()
    {
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
            "SelectedCodeExpires",
            0UL));

        WeakReferenceMessenger.Default.Send(new ChangeWindowVisibilityMessage(true));

        // Disconnect clears the reconnect target first, so the network handler cannot resume a
        // session ended here.
        Disconnect();

        await ServiceLocator.AuthService.SignOutAsync();
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.MainWindowPage, NavigationKeys.MainWindow, false));
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.LoginPage, NavigationKeys.MainWindowPage, false));

        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            // Each text falls back to an English literal when the resource key is missing from the
            // application resources.
            var result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
                Description = Application.Current.TryFindResource("CodeExpirationString")?.ToString() ?? "Your code has expired, and your VPN connection has been suspended. To restore secure access to the internet, please purchase a new code and login again.",
                PrimaryButtonText = Application.Current.TryFindResource("BuyNewCodeString")?.ToString() ?? "Buy New Code",
                SecondaryButtonText = Application.Current.TryFindResource("CloseString")?.ToString() ?? "Close",
            });

            if (result.OperationResult == OperationResult.Accept)
            {
                ProviderLocator.UrlProvider.NavigateTo("{0}/order/vpn/", true);
            }
        });
    }

    /// <summary>
    /// The random spread keeps clients from checking in step. Random.Shared.Next(10800, 14401)
    /// returns 10,800 to 14,400 seconds, which is 3 to 4 hours inclusive.
    /// </summary>
    private static TimeSpan GetNextRemoteCheckInterval()
    {
        var minSeconds = (int)RemoteCheckIntervalMin.TotalSeconds;
        var maxSeconds = (int)RemoteCheckIntervalMax.TotalSeconds;

        // Inclusive upper bound.
        return TimeSpan.FromSeconds(Random.Shared.Next(minSeconds, maxSeconds + 1));
    }

    // The session was deliberately ended: it must not be re-established by the
    // network-change logic, and a pending reconnect must not outlive the session.
    private void Disconnect()
    {
        // The target is cleared even if no session is active, so a later network return cannot
        // start one.
        ClearLastConnectedServer("the session was ended by sign-out or code expiry");
        if (_vpnService.IsSessionActive)
        {
            _vpnService.DisconnectByUser();
        }
    }

    // The cached reconnect target is advisory; ReconnectProvider resolves the current
    // session itself.
    private void ClearLastConnectedServer(string reason)
    {
        // The swap both reads and clears the target in one step, so a concurrent handler cannot
        // take the same value.
        var previous = Interlocked.Exchange(ref _lastConnectedServer, null);
        if (previous != null)
        {
            ServiceLocator.Logger.LogInformation(
                $"Network-loss reconnect target {previous.Id} cleared: {reason}.");
        }
    }

    private void OnAuthStateChanged(object _, AuthStateChangedMessage message)
    {
        // The state is recorded for every message; only NotAuthorized also stops authorization and
        // ends the session.
        _currentAuthState = message.CurrentState;

        if (message.CurrentState != AuthState.NotAuthorized)
            return;

        CancelAuthorizeLoop();

        Disconnect();
    }

    private void OnDisplayedVpnStateChanged(object _, DisplayedVpnStateChangedMessage message)
    {
        // Other states, such as Connecting, leave the target and the authorization loop untouched.
        switch (message.NewState)
        {
            case VpnState.Disconnected:
                ClearLastConnectedServer("the session ended");
                CancelAuthorizeLoop();
                break;

            case VpnState.Connected:
                ClearLastConnectedServer("the tunnel is connected");
                // A fresh loop is started on each Connected message; StartAuthorizeLoop cancels
                // any loop still running.
                StartAuthorizeLoop();
                break;
        }

        // The token belongs to the connected tunnel, so every non-Connected state clears it,
        // including transitional ones.
        if (message.NewState != VpnState.Connected)
            SettingsProvider.Instance.SetSetting("AuthToken", string.Empty, false);
    }

    /// <summary>
    /// Cancel first, then create: at most one loop owns the current token source. The task is not
    /// awaited, so its errors do not reach this caller.
    /// </summary>
    private void StartAuthorizeLoop()
    {
        CancelAuthorizeLoop();

        _authorizeCancellationTokenSource = new CancellationTokenSource();
        _ = AuthorizeAsync(_authorizeCancellationTokenSource.Token);
    }

    private void CancelAuthorizeLoop()
    {
        // Cancel and Dispose may throw if the source was already disposed elsewhere; the field is
        // reset to null regardless.
        try
        {
            _authorizeCancellationTokenSource?.Cancel();
            _authorizeCancellationTokenSource?.Dispose();
        }
        catch
        {
            // ignore
        }
        finally
        {
            _authorizeCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// async void because it is a messenger callback; the outer catch is what stops an exception
    /// from escaping to the synchronization context.
    /// </summary>
    private async void OnNetworkAvailabilityChanged(
        object _,
        NetworkAvailabilityChangedMessage message)
    {
        try
        {
            // Debounce: restart the stabilization window for every new change of state.
            // Adapters may flap during teardown/reconfiguration; the change of state
            // is an event, not a fact, so it is reconciled once it stops changing.
            var cts = new CancellationTokenSource();
            // The swap installs this handler's source and cancels the previous one. Changes at t=0
            // and t=4s cancel the first wait, and only the second is handled, at t=14s.
            Interlocked.Exchange(ref _networkChangeDebounceCts, cts)?.Cancel();
            var token = cts.Token;

            try
            {
                await Task.Delay(NetworkStabilizationDelay, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Serialize the handling of stabilized changes.
            await _networkChangeLock.WaitAsync();
            try
            {
                // A newer change may arrive while this handler waits for the lock; its cancelled
                // token makes it yield to that newer handler.
                if (token.IsCancellationRequested)
                    return;

                // The token is passed on so a confirmed loss can still be dropped if a newer
                // change arrived during the re-probes.
                await HandleStabilizedNetworkChangeAsync(message.NetworkStatus, token);
            }
            finally
            {
                _networkChangeLock.Release();
            }
        }
        catch (Exception exception)
        {
            ServiceLocator.Logger.LogError("Network-change reconnect handler failed: " + exception.Message);
        }
    }

    // Reconciles the VPN session with the debounced network status: a loss confirmed by
    // re-probes tears the tunnel down, and a restored network resumes the recorded session.
    private async Task HandleStabilizedNetworkChangeAsync(
        NetworkStatus debouncedStatus,
        CancellationToken token)
    {
        // An explicit connect/disconnect owns the session; reconcile when it settles.
        if (_vpnService.CurrentState is VpnState.Connecting or VpnState.Disconnecting)
        {
            // The explicit operation decides the outcome, so any recorded target is dropped rather
            // than resumed later.
            ClearLastConnectedServer("a connect or disconnect is in progress");
            return;
        }

        // The connected branch is the only path that tears a tunnel down or records a reconnect
        // target.
        if (_vpnService.CurrentState == VpnState.Connected)
        {
            if (debouncedStatus == NetworkStatus.Enabled)
            {
                // The adapters never stayed down long enough to matter.
                ClearLastConnectedServer("the tunnel is connected");
                return;
            }

            // The session the change was observed in, captured once: every re-probe is
            // verified against it.
            var sessionSeq = _vpnService.OperationSequence;

            // Re-probe before tearing the tunnel down: a failed probe may be transient.
            if (!await IsNetworkLossConfirmedAsync(sessionSeq))
            {
                ClearLastConnectedServer("the network recovered on re-probe or the session changed");
                return;
            }

            if (token.IsCancellationRequested)
            {
                ServiceLocator.Logger.LogInformation(
                    "Network loss confirmed, but a newer network change arrived; its handler decides.");
                return;
            }

            // The target is recorded and the session marked broken before disconnecting, so a
            // later Enabled change resumes it instead of treating it as a clean disconnect.
            Interlocked.Exchange(ref _lastConnectedServer, _vpnService.CurrentServer);
            _vpnService.IsConnectionBroken = true;
            ServiceLocator.Logger.LogError(
                $"Network loss confirmed by {NetworkLossReprobeAttempts} re-probes while connected to server {_vpnService.CurrentServer?.Id ?? -1}; " +
                "tearing the tunnel down, reconnect resumes when the network is back.");
            // Disconnect is used here, not DisconnectByUser as in the Disconnect method, which
            // keeps the session resumable.
            _vpnService.Disconnect();
            return;
        }

        // Not connected: resume only a genuinely broken session, and only when the
        // network is back — never turn a cleanly disconnected state into a connect.
        if (_lastConnectedServer == null || ProviderLocator.NetworkProvider.NetworkStatus != NetworkStatus.Enabled)
            return;

        var broken = Interlocked.Exchange(ref _lastConnectedServer, null);
        if (broken == null)
            return;

        // A session ended cleanly while the network was down is not resumed; the target is already
        // cleared by the swap.
        if (!_vpnService.IsConnectionBroken)
        {
            ServiceLocator.Logger.LogInformation(
                $"Network is back; no reconnect to server {broken.Id}: the session was ended meanwhile.");
            return;
        }

        // If the current server differs from the recorded one, or a server change is running, the
        // reconnect logic already follows the newer target.
        if (_vpnService.IsChangingServer || broken.Id != _vpnService.CurrentServer?.Id)
        {
            // The attempts were redirected to another server; ReconnectProvider follows
            // the current session, so nothing is overridden here.
            ServiceLocator.Logger.LogInformation(
                $"Network is back; reconnect target {broken.Id} is stale (current server {_vpnService.CurrentServer?.Id ?? -1}); " +
                "ReconnectProvider follows the current session.");
            return;
        }

        ServiceLocator.Logger.LogInformation(
            $"Network is back; requesting an immediate reconnect to server {broken.Id}.");
        // Only asks ReconnectProvider to try now; the reconnect itself is left to it.
        ProviderLocator.ReconnectProvider.RequestAttemptNow();
    }

    // True when several spaced re-probes fail while the recorded session is still the
    // current one — false on the first success, or when the session went away.
    private async Task<bool> IsNetworkLossConfirmedAsync(long sessionSeq)
    {
        var networkProvider = ProviderLocator.NetworkProvider;
        // Probes are counted from 1 so the log reads "1/3" to "3/3".
        for (var attempt = 1; attempt <= NetworkLossReprobeAttempts; attempt++)
        {
            // The status is refreshed before each check, so the check below reads a fresh probe
            // result rather than the one that triggered the handler.
            await networkProvider.CheckAndUpdateNetworkStatusAsync(false);

            // The session check comes before the network check: a changed session ends the
            // confirmation even if the network is back.
            if (_vpnService.CurrentState != VpnState.Connected ||
                _vpnService.OperationSequence != sessionSeq)
            {
                ServiceLocator.Logger.LogInformation(
                    "Network re-probe stopped: the VPN session changed meanwhile.");
                return false;
            }

            if (networkProvider.NetworkStatus == NetworkStatus.Enabled)
            {
                ServiceLocator.Logger.LogInformation(
                    $"Network re-probe {attempt}/{NetworkLossReprobeAttempts} succeeded; keeping the tunnel.");
                return false;
            }

            ServiceLocator.Logger.LogInformation(
                $"Network re-probe {attempt}/{NetworkLossReprobeAttempts}: {networkProvider.NetworkStatus}.");

            // No delay after the final probe; reaching the end of the loop means every probe
            // failed.
            if (attempt < NetworkLossReprobeAttempts)
                await Task.Delay(NetworkLossReprobeDelay);
        }

        return true;
    }
}
