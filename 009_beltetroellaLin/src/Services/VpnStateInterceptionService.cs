/*
 * Reacts to displayed VPN state messages. The constructor registers a handler with the default
 * weak-reference messenger, and the handler dispatches on the new state. Connected and
 * Disconnected save a connection flag and a server value through the registry connection state
 * service, and Connected may also hide the main window. The other two states do nothing. Dispose
 * removes every registration this instance holds.
 */
#pragma warning disable IDE0130
namespace beltetro.ellaLin.Services;
#pragma warning restore IDE0130

using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;

// This service intercepts VPN state changes and triggers external actions
public class VpnStateInterceptionService
{
    private readonly ISettingsService _settingsService;
    private readonly IVpnService _vpnService;
    private readonly IRegistryConnectionStateService _registryConnectionStateService;
    private readonly ILogger _logger = ServiceLocator.Logger;

    /// <summary>
    /// The VPN and registry services are read from ServiceLocator here, so it must already hold
    /// them. The messenger registration comes last, after the fields are set.
    /// </summary>
    public VpnStateInterceptionService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
        _vpnService = ServiceLocator.VpnService;
        _registryConnectionStateService = ServiceLocator.RegistryConnectionStateService;

        // Register message handler
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        _logger.LogInformation($"VPN state changed to {message.NewState}");
        
        // Any state not listed here passes through without action.
        switch (message.NewState)
        {
            case VpnState.Connected:
                HandleConnectedState();
                break;
            case VpnState.Connecting:
                HandleConnectingState();
                break;
            case VpnState.Disconnected:
                HandleDisconnectedState();
                break;
            case VpnState.Disconnecting:
                HandleDisconnectingState();
                break;
        }
    }

    private void HandleConnectedState()
    {
        // The saved value is the current server's Id, or -1 when there is no current server. When
        // IsOptimal is true, -2 is saved instead, so server 7 while optimal saves -2.
        var serverId = _vpnService.CurrentServer?.Id ?? -1;
        var isOptimal = ServiceLocator.ServersService.IsOptimal;
        _registryConnectionStateService.SaveConnectionState(true, isOptimal ? -2 : serverId);

        // A missing setting counts as off, so the window is hidden only when the setting exists
        // and is true.
        if (SettingsProvider.Instance.TryGetSetting<bool>("MinimizeOnConnect", out var minimizeOnConnect) && minimizeOnConnect)
        {
            // Message handlers may run off the UI thread, so the window is read and changed
            // through the synchronization context provider.
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                // The cast gives null when the main window is of another type, and a window that
                // is already hidden is left alone.
                if (mainWindow != null && mainWindow.IsWindowVisible)
                {
                    mainWindow.ChangeVisibilityState(false);
                }
            }, default);
        }
    }

    private void HandleConnectingState()
    {
    }

    private void HandleDisconnectingState()
    {
    }

    private void HandleDisconnectedState()
    {
        // A disconnect always stores false with -1, whatever server was saved before.
        _registryConnectionStateService.SaveConnectionState(false, -1);
    }

    /// <summary>
    /// Call this to stop receiving state messages; until then the messenger keeps the registration
    /// while the instance is alive.
    /// </summary>
    public void Dispose()
    {
        // Unregister message handlers
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }
}
