/*
 * Retries a broken VPN connection on a timer that is disarmed whenever _nextCheckingTime is
 * MinValue. The timer is armed when the displayed state turns Connected while the service still
 * reports a broken connection. It is also re-armed 15 seconds ahead after each failed check.
 * CheckAndReconnect is meant to be polled: it runs a background ping and, if the server answers,
 * reconnects to it.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Core.Providers.Protocols;

public class ReconnectProvider
{
    private const int ReconnectInterval = 15;
    private const int DelayBeforeConnecting = 5000;

    private bool _isChecking;
    /// <summary>
    /// MinValue is the disarmed value, so CheckAndReconnect does nothing until the handler below or
    /// a failed check sets a real time.
    /// </summary>
    private DateTimeOffset _nextCheckingTime = DateTimeOffset.MinValue;

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
    }

    public void ResetNextCheckingTime()
    {
        _nextCheckingTime = DateTimeOffset.MinValue;
    }

    public void CheckAndReconnect()
    {
        if (ServiceLocator.AuthService.State != AuthState.VpnConnect) return;

        // Prevents a second background check from starting while one is still running.
        if (_isChecking) return;

        var vpnService = ServiceLocator.VpnService;
        // For example, if the timer is armed at 12:00:15, polls before that time return here, and
        // so does any poll once IsConnectionBroken is false.
        if (_nextCheckingTime == DateTimeOffset.MinValue
            || DateTimeOffset.UtcNow < _nextCheckingTime
            || !vpnService.IsConnectionBroken)
            return;

        // Set before Task.Run so that calls arriving before the task starts are already rejected;
        // the finally block clears it on every path.
        _isChecking = true;
        Task.Run(async () =>
        {
            try
            {
                var targetServer = vpnService.CurrentServer ?? ServiceLocator.ServersService.GetCurrentServer();

                if (targetServer == null)
                {
                    _nextCheckingTime = DateTimeOffset.UtcNow.AddSeconds(ReconnectInterval);
                    return;
                }

                // The ping is cancelled after three seconds.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var available = await ProviderLocator.PingProvider.IsServerAvailableAsync(targetServer, cts.Token);
                if (available)
                {
                    // Disarming and clearing the broken flag before the five-second wait keeps
                    // later polls from starting another reconnect during it.
                    _nextCheckingTime = DateTimeOffset.MinValue;
                    vpnService.IsConnectionBroken = false;
                    await Task.Delay(DelayBeforeConnecting);
                    await vpnService.ConnectAsync(targetServer);
                }
                else
                {
                    _nextCheckingTime = DateTimeOffset.UtcNow.AddSeconds(ReconnectInterval);
                }
            }
            catch
            {
                _nextCheckingTime = DateTimeOffset.UtcNow.AddSeconds(ReconnectInterval);
            }
            finally
            {
                _isChecking = false;
            }
        });
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        if (message is { NewState: VpnState.Connected } && ServiceLocator.VpnService.IsConnectionBroken)
        {
            // Arms the timer 15 seconds ahead, so reconnection checks begin only once that time
            // has passed.
            _nextCheckingTime = DateTimeOffset.UtcNow.AddSeconds(ReconnectInterval);
        }
    }
}
