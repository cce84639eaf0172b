/*
 * Decides at startup whether to connect and to which server, and keeps the Windows per-user Run
 * entry matching the SystemLaunch setting. ApplicationLaunchCallback first honours a connection
 * state saved in the registry, then falls back to the Autoconnect mode and the last connected
 * server id. The constructor subscribes to SettingsChangedMessage so that each error-free change
 * of SystemLaunch rewrites the registry values through SetupSystemLaunch.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using System.IO;
using Microsoft.Win32;

namespace beltetro.ellaLin.Core.Services;

public class AutomationService : IAutomationService
{
    private const string StartupValueName = "beltetro.name VPN";

    private readonly IServersService _serversService;
    private readonly IRegistryConnectionStateService _registryConnectionStateService;
    private readonly ILogger _logger = ServiceLocator.Logger;

    public AutomationService()
    {
        _serversService = ServiceLocator.ServersService;
        _registryConnectionStateService = ServiceLocator.RegistryConnectionStateService;
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // Changes flagged WithError are ignored.
        if (message.Key.Equals(nameof(AppSettings.SystemLaunch)) && !message.WithError)
        {
            SetupSystemLaunch();
        }
    }
    
    /// <summary>
    /// Does nothing if the VPN is already connected or connecting. A saved registry state with a
    /// valid id wins and is cleared after use; if that server is missing, the state is cleared and
    /// the method goes on to the Autoconnect setting.
    /// </summary>
    public void ApplicationLaunchCallback()
    {
        var currentVpnState = ServiceLocator.VpnService.CurrentState;
        if (currentVpnState is VpnState.Connected or VpnState.Connecting)
        {
            return;
        }

        var (wasConnected, registryServerId) = _registryConnectionStateService.GetLastConnectionState();
        if (wasConnected && registryServerId != -1)
        {
            _logger.LogInformation($"Found last connection state in registry. Attempting to reconnect to server ID: {registryServerId}");
            
            // The optimal-location id maps to the service's current optimal server rather than a
            // lookup by id.
            var isOptimalServer = registryServerId == ConstConfig.OptimalLocationId;
            var serverToConnect = isOptimalServer 
                ? _serversService.GetCurrentOptimalServer()
                : _serversService.ServersSource.SelectMany(sc => sc.Servers).FirstOrDefault(s => s.Id == registryServerId);

            if (serverToConnect != null)
            {
                _serversService.SelectServer(serverToConnect, isOptimalServer, true);
                _logger.LogInformation($"Reconnecting to last server: {serverToConnect.Name} (ID: {serverToConnect.Id})");
                _registryConnectionStateService.ClearConnectionState();
                return;
            }

            _logger.LogError($"Server with ID {registryServerId} not found. Clearing registry state.");
            _registryConnectionStateService.ClearConnectionState();
        }

        var autoconnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting(nameof(AppSettings.Autoconnect), (byte)AutoconnectMode.Disable);
        // Defaults to the invalid id when unset, which matches no server and leaves server null.
        var lastConnectedServer = SettingsProvider.Instance.GetSetting(nameof(AppSettings.LastConnectedServerId), ConstConfig.InvalidServerId);

        Server? server = null;
        // Any stored id other than the optimal-location id is looked up and then reset to the
        // invalid id, whatever the Autoconnect mode, so it serves one launch only.
        if (lastConnectedServer != ConstConfig.OptimalLocationId)
        {
            server = _serversService.ServersSource.SelectMany(sc => sc.Servers).FirstOrDefault(s => s.Id == lastConnectedServer);
            
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(AppSettings.LastConnectedServerId), ConstConfig.InvalidServerId));
        }
        
        // Modes other than these two, such as Disable, connect nothing. A server found from the
        // stored id takes precedence in both; otherwise FastestServer uses the optimal server and
        // LastConnectedServer uses GetServerForAutoConnect.
        switch (autoconnectMode)
        {
            case AutoconnectMode.FastestServer:
                server ??= _serversService.GetCurrentOptimalServer();
                _serversService.SelectServer(server, isOptimal: true, isAutoconnect: true);
                break;

            case AutoconnectMode.LastConnectedServer:
                server ??= _serversService.GetServerForAutoConnect();
                _serversService.SelectServer(server, isOptimal: false, isAutoconnect: true);
                break;
        }
    }
    
    /// <summary>
    /// Writes or deletes the Run value that starts the executable at logon. Returns true and logs
    /// success even when the Run key cannot be opened and nothing changes. Any exception reverts
    /// SystemLaunch to false through a message flagged WithError.
    /// </summary>
    private bool SetupSystemLaunch()
    {
        var isEnabled = SettingsProvider.Instance.GetSetting(nameof(AppSettings.SystemLaunch), false);
        try
        {
            using var registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (registryKey != null)
            {
                var executablePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe);

                if (isEnabled)
                {
                    registryKey.SetValue(StartupValueName, executablePath);
                    
                    // Any StartupApproved entry of the same name is deleted so a state Windows
                    // keeps there no longer applies to the freshly written Run value.
                    using var explorerRegistryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true);
                    if (explorerRegistryKey != null && explorerRegistryKey.GetValue(StartupValueName) != null)
                    {
                        explorerRegistryKey.DeleteValue(StartupValueName, false);
                    }
                }
                else
                {
                    if (registryKey.GetValue(StartupValueName) != null)
                    {
                        registryKey.DeleteValue(StartupValueName, false);
                    }
                    // Errors while cleaning StartupApproved are swallowed here, so they cannot
                    // turn a completed disable into a reported failure.
                    try
                    {
                        using var explorerRegistryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true);
                        if (explorerRegistryKey != null && explorerRegistryKey.GetValue(StartupValueName) != null)
                        {
                            explorerRegistryKey.DeleteValue(StartupValueName, false);
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }

            _logger.LogInformation($"Autolaunch {(isEnabled ? "enabled" : "disabled")}.");
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError($"Failed to setup Autolaunch: {exception.Message}");
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(AppSettings.SystemLaunch), false) { WithError = true });
            return false;
        }
    }
}
