/*
 * Keeps window visibility, focus and the time of the last mouse activity under one lock and
 * derives background and inactivity signals from them. Messages update this state. Mouse activity,
 * or the window becoming visible after a background period, triggers an immediate server list
 * check. Mouse activity also starts a server status refresh, at most once per minimum interval and
 * only while authorized. The triggered work runs after the lock is released.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Tracks user activity (foreground + focus + mouse movement) and provides aggregate signals
/// for background refresh services.
/// </summary>
public class UserActivityProvider
{
    /// <summary>
    /// Every read and write of the fields below takes this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts at construction time, so the app counts as active until the inactivity threshold
    /// first passes.
    /// </summary>
    private DateTimeOffset _lastActivityTime = DateTimeOffset.Now;
    /// <summary>
    /// MinValue lets the first mouse activity after start refresh the statuses at once.
    /// </summary>
    private DateTimeOffset _lastServerStatusRefresh = DateTimeOffset.MinValue;
    private bool _isWindowVisible = true;
    private bool _isWindowFocused = true;

    public bool IsForegroundAndFocused
    {
        get
        {
            lock (_gate)
                return _isWindowVisible && _isWindowFocused;
        }
    }

    public bool IsUserInactive
    {
        get
        {
            lock (_gate)
                return DateTimeOffset.Now - _lastActivityTime > PollingConfig.InactivityThreshold;
        }
    }
    
    /// <summary>
    /// Focus plays no part here, unlike IsForegroundAndFocused: a visible but unfocused window
    /// counts as foreground until the inactivity threshold passes.
    /// </summary>
    public bool TreatAsBackground
    {
        get
        {
            lock (_gate)
                return !_isWindowVisible ||
                       DateTimeOffset.Now - _lastActivityTime > PollingConfig.InactivityThreshold;
        }
    }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<UserMouseActivityMessage>(this, OnUserMouseActivity);
        WeakReferenceMessenger.Default.Register<WindowVisibilityChangedMessage>(this, OnWindowVisibilityChanged);
        WeakReferenceMessenger.Default.Register<WindowFocusChangedMessage>(this, OnWindowFocusChanged);
    }
    
    private void OnUserMouseActivity(object recipient, UserMouseActivityMessage message)
    {
        bool wasBackground;
        bool shouldRefreshStatuses;

        lock (_gate)
        {
            // Evaluated before the activity time is updated, so it reflects the state just before
            // this mouse event.
            wasBackground = !_isWindowVisible ||
                            DateTimeOffset.Now - _lastActivityTime > PollingConfig.InactivityThreshold;
            _lastActivityTime = DateTimeOffset.Now;

            shouldRefreshStatuses = DateTimeOffset.Now - _lastServerStatusRefresh >=
                                    PollingConfig.ServerStatusMinInterval;
            // The timestamp moves even when the refresh below is skipped for lack of
            // authorization, so the next attempt waits a full interval.
            if (shouldRefreshStatuses)
            {
                _lastServerStatusRefresh = DateTimeOffset.Now;
            }
        }

        // Background→foreground transition (returning from tray or after long idle):
        // run the list check immediately without waiting for the next polling tick.
        if (wasBackground)
        {
            TriggerServerListCheck();
        }

        if (shouldRefreshStatuses && ServiceLocator.AuthService.State == AuthState.Authorized)
        {
            TriggerServerStatusRefresh();
        }
    }

    private void OnWindowFocusChanged(object recipient, WindowFocusChangedMessage message)
    {
        lock (_gate)
        {
            _isWindowFocused = message.IsFocused;
        }
    }

    private void OnWindowVisibilityChanged(object recipient, WindowVisibilityChangedMessage message)
    {
        bool wasBackground;

        lock (_gate)
        {
            // Uses the previous visibility; becoming visible also resets the activity time so that
            // the window is not counted as idle right away.
            wasBackground = !_isWindowVisible || DateTimeOffset.Now - _lastActivityTime > PollingConfig.InactivityThreshold;
            _isWindowVisible = message.IsVisible;

            if (_isWindowVisible)
                _lastActivityTime = DateTimeOffset.Now;
        }

        if (wasBackground && message.IsVisible)
            TriggerServerListCheck();
    }
    
    /// <summary>
    /// Runs on the caller's thread and logs instead of throwing, so a failure does not escape the
    /// message handler.
    /// </summary>
    private static void TriggerServerListCheck()
    {
        try
        {
            ProviderLocator.ServersProvider.CheckAndUpdateServerList();
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger.LogError("UserActivityProvider: server list check failed: " + ex.Message);
        }
    }

    private static void TriggerServerStatusRefresh()
    {
        // Started on the thread pool without awaiting, so the mouse handler returns without
        // waiting for the refresh.
        _ = Task.Run(async () =>
        {
            try
            {
                await ServiceLocator.ServersService.RefreshServerStatusesAsync();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError("UserActivityProvider: server status refresh failed: " + ex.Message);
            }
        });
    }
}
