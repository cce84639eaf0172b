/*
 * Drives periodic background work from a 500 ms System.Timers.Timer that Initialize starts, after
 * subscribing to messages about the displayed VPN state, window visibility and window focus. Each
 * tick first compares tick times to detect a system resume, then broadcasts a tick message with
 * the connection time and triggers expiration, server list, reconnect, settings, route, IP info
 * and network status checks. Synchronous checks run through RunTickStep, so one failing check is
 * logged without stopping the rest; the others are started on the thread pool. The message
 * handlers set the fields that the tick reads to decide when to refresh IP information.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using Timer = System.Timers.Timer;
#pragma warning disable CA1416

namespace beltetro.ellaLin.Core.Providers;

public class TimerProvider
{
    private const int TimerInterval = 500;

    /// <summary>
    /// A gap over 5 s, that is ten missed 500 ms intervals, counts as a resume.
    /// </summary>
    internal static readonly TimeSpan ResumeGapThreshold = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Count 1 allows at most one network status check in flight; ticks that find it taken skip the
    /// check instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim  _networkCheckSemaphore = new(1);
    private readonly Debouncer _geoIpDebouncer = new(TimeSpan.FromSeconds(2));
    
    private Timer _timer = null!;
    private bool _isTimerWorking;
    private bool _isWindowVisible = true;
    private bool _isWindowFocused = true;
    /// <summary>
    /// MinValue makes the IP refresh due on the next tick that meets the other conditions.
    /// </summary>
    private DateTimeOffset _nextIpRefreshTime = DateTimeOffset.MinValue;
    private DateTimeOffset _vpnConnectedTime;
    /// <summary>
    /// Zero means no tick has been seen yet, which IsResumeGap treats as no gap.
    /// </summary>
    private long _lastTickMs;

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<TimerProvider, DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default.Register<TimerProvider, WindowVisibilityChangedMessage>(this, OnWindowVisibilityChanged);
        WeakReferenceMessenger.Default.Register<TimerProvider, WindowFocusChangedMessage>(this, OnWindowFocusChanged);
        InitializeTimer();
    }

    private void InitializeTimer()
    {
        // Reuses an existing timer so that a repeated call attaches no second Elapsed handler.
        if (_timer is null)
        {
            _timer = new Timer(TimerInterval);
            _timer.Elapsed += OnTimerTick;
            _timer.AutoReset = true;
        }
        if (!_timer.Enabled && !_isTimerWorking)
        {
            _isTimerWorking = true;
            _timer.Start();
        }
    }

    /// <summary>
    /// Elapsed is raised on thread pool threads, and with AutoReset a slow tick can overlap the
    /// next one.
    /// </summary>
    private void OnTimerTick(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs first, so that the gap is measured before the slower steps of this tick.
        RunTickStep(DetectSystemResume, "resume detection");

        // Sent on the thread pool, so subscribers cannot delay the rest of the tick.
        _ = Task.Run(() =>
        {
            WeakReferenceMessenger.Default.Send(new TimerTickMessage(_vpnConnectedTime));
        });

        var vpnConnectService = ServiceLocator.VpnConnectService;
        _ = Task.Run(async () =>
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

        RunTickStep(() => ProviderLocator.ServersProvider.CheckAndUpdateServerList(), "server list check");
        RunTickStep(() => ProviderLocator.ReconnectProvider.CheckAndReconnect(), "reconnect check");
        RunTickStep(() => ServiceLocator.SettingsService.CheckAndUpdateSettings(), "settings check");
        RunTickStep(() => ProviderLocator.NetworkProvider.WatchOpenVpnRoutes(), "OpenVPN route watch");

        // Example: focused, visible and Connected at 12:00 with MinValue stored triggers a refresh
        // and moves the next one to 12:00 plus PollingConfig.IpRefreshInterval; regaining focus or
        // visibility resets it to MinValue, so the following tick refreshes at once.
        if (_isWindowFocused && _isWindowVisible && ServiceLocator.VpnService.CurrentState == VpnManager.Abstracts.Entities.VpnState.Connected && DateTimeOffset.Now >= _nextIpRefreshTime)
        {
            _nextIpRefreshTime = DateTimeOffset.Now.Add(PollingConfig.IpRefreshInterval);
            _geoIpDebouncer.Debounce(() => ServiceLocator.IpService.RefreshInfoAsync(force: true));
        }

        var currentState = ServiceLocator.VpnService.CurrentState;
        // Wait(0) takes the semaphore without blocking, and the finally releases it even if the
        // check throws, so a later tick can start a new check.
        if ((currentState == VpnManager.Abstracts.Entities.VpnState.Disconnected
            || currentState == VpnManager.Abstracts.Entities.VpnState.Connected)
            && _networkCheckSemaphore.Wait(0))
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await ProviderLocator.NetworkProvider.CheckAndUpdateNetworkStatusAsync(listenToChanges: true);
                }
                finally
                {
                    _networkCheckSemaphore.Release();
                }
            });
        }
    }

    private void DetectSystemResume()
    {
        var now = Environment.TickCount64;
        // Stores the new tick time and returns the old one in one atomic step, since overlapping
        // ticks can call this concurrently.
        var previous = Interlocked.Exchange(ref _lastTickMs, now);
        if (!IsResumeGap(previous, now, ResumeGapThreshold))
        {
            return;
        }

        var gap = TimeSpan.FromMilliseconds(now - previous);
        ServiceLocator.Logger.LogInformation($"System resume detected: no timer tick for {gap.TotalSeconds:0} s");
        ProviderLocator.NetworkProvider.OnSystemResumed(gap);
    }

    /// <summary>
    /// Example with a 5 s threshold: previous 10,000 ms and current 16,000 ms give a 6,000 ms gap
    /// above 5,000, so true; previous 0 always gives false.
    /// </summary>
    internal static bool IsResumeGap(long previousTickMs, long currentTickMs, TimeSpan threshold)
    {
        return previousTickMs > 0 && (currentTickMs - previousTickMs) > (long)threshold.TotalMilliseconds;
    }

    private static void RunTickStep(Action step, string stepName)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError("Timer tick: " + stepName + " failed: " + ex.Message);
        }
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        // MinValue stands for "not connected" in the time sent with each TimerTickMessage.
        _vpnConnectedTime = message.NewState == VpnManager.Abstracts.Entities.VpnState.Connected
            ? DateTimeOffset.Now
            : DateTimeOffset.MinValue;
    }

    private void OnWindowVisibilityChanged(object recipient, WindowVisibilityChangedMessage message)
    {
        _isWindowVisible = message.IsVisible;
        if (message.IsVisible)
        {
            _nextIpRefreshTime = DateTimeOffset.MinValue;
        }
    }

    private void OnWindowFocusChanged(object recipient, WindowFocusChangedMessage message)
    {
        _isWindowFocused = message.IsFocused;
        if (message.IsFocused)
        {
            _nextIpRefreshTime = DateTimeOffset.MinValue;
        }
    }
}
