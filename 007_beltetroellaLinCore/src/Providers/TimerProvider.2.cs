/*
 * Runs a 500 ms repeating System.Timers.Timer that drives periodic app work. Each tick broadcasts
 * the VPN connection start time and starts an expiration check and a network status check in the
 * background. It then runs the server list, reconnect and settings checks on the timer thread.
 * Messages about window visibility, focus and displayed VPN state update fields that later ticks
 * read. The public IP is refreshed only while the window is visible and focused, the VPN is
 * connected and a refresh deadline has passed.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Core.Providers;

public class TimerProvider
{
    private const int TimerInterval = 500;

    private System.Timers.Timer? _timer;
    private bool _isTimerWorking;
    /// <summary>
    /// Set to the current time when the displayed state becomes Connected and to MinValue for any
    /// other state; each tick passes it along in TimerTickMessage.
    /// </summary>
    private DateTimeOffset _vpnConnectedTime;

    /// <summary>
    /// Has a count of one and is taken with Wait(0), so a tick skips the network check rather than
    /// block while the previous check is still running.
    /// </summary>
    private readonly SemaphoreSlim _networkCheckSemaphore = new(1);
    private readonly Debouncer _geoIpDebouncer = new(TimeSpan.FromSeconds(2));
    private bool _isWindowVisible = true;
    private bool _isWindowFocused = true;
    /// <summary>
    /// Earliest time of the next IP refresh; MinValue means the next tick that meets the other
    /// conditions refreshes.
    /// </summary>
    private DateTimeOffset _nextIpRefreshTime = DateTimeOffset.MinValue;

    public void Initialize()
    {
        WeakReferenceMessenger.Default
            .Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default
            .Register<WindowVisibilityChangedMessage>(this, OnWindowVisibilityChanged);
        WeakReferenceMessenger.Default
            .Register<WindowFocusChangedMessage>(this, OnWindowFocusChanged);
        
        InitializeTimer();
    }
    
    private void InitializeTimer()
    {
        if (_timer is null)
        {
            _timer = new System.Timers.Timer(TimerInterval);
            _timer.Elapsed += OnTimerTick;
            _timer.AutoReset = true;
        }

        // Prevents a second Start if Initialize is called again; the timer itself is created only
        // once.
        if (_timer.Enabled is false && _isTimerWorking is false)
        {
            _isTimerWorking = true;
            _timer.Start();
        }
    }
    
    private void OnTimerTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // TimerTick
        Task.Run(() =>
        {
            WeakReferenceMessenger.Default.Send(new TimerTickMessage(_vpnConnectedTime));
        });

        var vpnConnectService = ServiceLocator.VpnConnectService;
        Task.Run(async () =>
        {
            try
            {
                await vpnConnectService.CheckExpirationCodeAsync();
            }
            catch (Exception)
            {
                ServiceLocator.Logger.LogError("Error when checking expiration code");
            }
        });

        ProviderLocator.ServersProvider.CheckAndUpdateServerList();
        ProviderLocator.ReconnectProvider.CheckAndReconnect();
        ServiceLocator.SettingsService.CheckAndUpdateSettings();

        if (_isWindowFocused && _isWindowVisible && ServiceLocator.VpnService.CurrentState == VpnState.Connected
            && DateTimeOffset.Now >= _nextIpRefreshTime)
        {
            // The deadline moves forward before debouncing so ticks within the interval do not
            // queue more refreshes. It is set again when the debounced call runs, so the interval
            // counts from the actual refresh.
            _nextIpRefreshTime = DateTimeOffset.Now.Add(PollingConfig.IpRefreshInterval);
            _geoIpDebouncer.Debounce(() =>
            {
                _nextIpRefreshTime = DateTimeOffset.Now.Add(PollingConfig.IpRefreshInterval);
                ServiceLocator.IpService.RefreshInfoAsync(skipCache: true);
            });
        }

        if (ProviderLocator.NetworkProvider.NetworkStatus is not Models.Enums.NetworkStatus.Unavailable
            && ServiceLocator.VpnService.CurrentState is VpnState.NoConnected or VpnState.Connected
            && _networkCheckSemaphore.Wait(0))
        {
            // The semaphore is released in finally so that a failing check does not block every
            // later check.
            _ = Task.Run(async () =>
            {
                try { await ProviderLocator.NetworkProvider.CheckAndUpdateNetworkStatusAsync(); }
                finally { _networkCheckSemaphore.Release(); }
            });
        }
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        _vpnConnectedTime = message.NewState == VpnState.Connected ? DateTimeOffset.Now : DateTimeOffset.MinValue;
    }

    private void OnWindowVisibilityChanged(object recipient, WindowVisibilityChangedMessage message)
    {
        _isWindowVisible = message.IsVisible;
        // Showing the window again clears the deadline, so the IP refreshes on the next tick that
        // meets the other conditions; focus gaining works the same way below.
        if (message.IsVisible)
            _nextIpRefreshTime = DateTimeOffset.MinValue;
    }

    private void OnWindowFocusChanged(object recipient, WindowFocusChangedMessage message)
    {
        _isWindowFocused = message.IsFocused;
        if (message.IsFocused)
            _nextIpRefreshTime = DateTimeOffset.MinValue;
    }
}
