/*
 * Handles startup-time automation in two ways: on application launch it decides whether to
 * auto-connect and to which server, and on a settings change it writes or removes the per-user
 * Windows Run registry entry that starts the app at logon. ApplicationLaunchCallback checks a
 * registry-stored last connection first, then the Autoconnect setting. If the server list is still
 * empty, it sets _pendingAutoReconnect and returns, and OnServersLoaded re-runs it once a
 * non-empty list arrives. SetupSystemLaunch runs only for a successful SystemLaunch change; it
 * first prunes stale app entries from the Run key, and on failure sends a message that sets the
 * setting back to false.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using Microsoft.Win32;
using VpnManager.Abstracts.Entities;
using VpnState = VpnManager.Abstracts.Entities.VpnState;
using ILogger = beltetro.ellaLin.Models.Interfaces.ILogger;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// Сервис с задачами, связанными с системными возможностями вроде запуска процесса при запуске ОС.
/// </summary>
public class AutomationService : IAutomationService
{
    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly IServersService _serversService;
    private readonly IRegistryConnectionStateService _registryConnectionStateService;
    /// <summary>
    /// Set when the launch callback finds no servers loaded yet; OnServersLoaded clears it before
    /// re-running the callback, so a retry that still finds nothing can defer again.
    /// </summary>
    private bool _pendingAutoReconnect;

    // ------------------------------------------------------------------------------------------------------------

    public AutomationService()
    {
        _serversService = ServiceLocator.ServersService;
        _registryConnectionStateService = ServiceLocator.RegistryConnectionStateService;

        // The messenger holds these recipients weakly, and every message of each type reaches the
        // handler, so each handler filters for itself.
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
    }

    // ------------------------------------------------------------------------------------------------------------

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // Messages flagged WithError are ignored, so a change reported as failed does not re-run
        // the registry setup.
        if (message.Key.Equals("SystemLaunch") && message.WithError == false)
            SetupSystemLaunch();
    }

    private void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        // A null list or one with zero entries leaves the flag set, so the next load can still
        // trigger the retry.
        if (!_pendingAutoReconnect || message.Servers is not { Count: > 0 }) return;
        // Cleared before the call so the callback can set it again if it has to defer once more.
        _pendingAutoReconnect = false;
        ApplicationLaunchCallback();
    }

    /// <summary>
    /// Отрабатывает в момент запуска приложения.
    /// </summary>
    public void ApplicationLaunchCallback()
    {
        // If we're already connected or connecting, skip a redundant reconnect.
        var currentState = ServiceLocator.VpnService.CurrentState;
        if (currentState is VpnState.Connected or VpnState.Connecting)
            return;

        // Computed before any lookup: an empty group collection means nothing is loaded, which
        // decides between deferring and giving up.
        var serversNotLoaded = !_serversService.ServersSource.Any();

        // Priority 1: Registry-based connection state (for tray closure and post-update scenarios)
        var (hasRegistryState, registryServerId) = _registryConnectionStateService.GetLastConnectionState();
        // A stored id of -1 counts as no stored state and falls through to the settings-based path
        // below.
        if (hasRegistryState && registryServerId != -1)
        {
            _logger.LogInformation($"Found last connection state in registry. Attempting to reconnect to server ID: {registryServerId}");

            // -2 selects the optimal server instead of an id lookup; for example, stored id 17
            // searches every group's Servers for Id 17.
            var isFastest = registryServerId == -2;
            var serverToConnect = isFastest
                ? _serversService.GetCurrentOptimalServer()
                : _serversService.ServersSource.SelectMany(sc => sc.Servers).FirstOrDefault(s => s.Id == registryServerId);

            if (serverToConnect != null)
            {
                _serversService.SelectServer(serverToConnect, isFastest, true);
                _logger.LogInformation($"Reconnecting to last server: {serverToConnect.Name} (ID: {serverToConnect.Id})");
                // Clearing after a successful selection makes the registry state apply to one
                // launch only.
                _registryConnectionStateService.ClearConnectionState();
                return;
            }

            // When the lookup failed only because nothing is loaded, the registry state is kept so
            // the retry can read it again.
            if (serversNotLoaded)
            {
                _logger.LogInformation($"Servers not yet loaded; deferring reconnect to server ID {registryServerId}.");
                _pendingAutoReconnect = true;
                return;
            }

            // With servers loaded and still no match, the stale id is dropped and control falls
            // through to settings-based autoconnect.
            _logger.LogError($"Server with ID {registryServerId} not found. Clearing registry state.");
            _registryConnectionStateService.ClearConnectionState();
        }

        // Priority 2: User settings-based autoconnect
        var autoconnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting("Autoconnect", (byte)0);
        // Defaults to 0 when unset; -1 skips the lookup entirely.
        var lastConnectedServer = SettingsProvider.Instance.GetSetting("LastConnectedServerId", 0);

        Server? serverToReconnect = null;
        if (lastConnectedServer != -1)
        {
            serverToReconnect = _serversService.ServersSource.SelectMany(sc => sc.Servers).FirstOrDefault(s => s.Id == lastConnectedServer);
            // Once the list is loaded, the stored id is reset to -1 whether or not it matched, so it
            // is used on this launch only.
            if (!serversNotLoaded)
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("LastConnectedServerId", -1));
        }

        // A server found from LastConnectedServerId takes precedence in both cases through ??=.
        // Any other mode value selects nothing.
        switch (autoconnectMode)
        {
            case AutoconnectMode.Fastest:
                serverToReconnect ??= _serversService.GetCurrentOptimalServer();
                // Defers only when nothing was found and the list is empty, the same condition
                // used for the registry path above.
                if (serverToReconnect == null && serversNotLoaded)
                {
                    _logger.LogInformation("Servers not yet loaded; deferring optimal auto-reconnect.");
                    _pendingAutoReconnect = true;
                    return;
                }
                _serversService.SelectServer(serverToReconnect, true, true);
                break;
            case AutoconnectMode.SelectedServer:
                serverToReconnect ??= _serversService.GetServerForAutoConnect();
                if (serverToReconnect == null && serversNotLoaded)
                {
                    _logger.LogInformation("Servers not yet loaded; deferring selected auto-reconnect.");
                    _pendingAutoReconnect = true;
                    return;
                }
                _serversService.SelectServer(serverToReconnect, false, true);
                break;
        }
    }

    /// <summary>
    /// Настройки запуска приложения при автозагрузке ОС.
    /// </summary>
    private bool SetupSystemLaunch()
    {
        // Reads the value the provider now holds rather than anything carried in the message.
        var isAutoLaunchSetting = SettingsProvider.Instance.GetSetting("SystemLaunch", false);

        try
        {
            // Values under this HKCU key name programs that Windows starts at user logon. If the
            // key is missing, nothing is changed but success is still logged.
            using var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key != null)
            {
                // The expected value is the exe in the running app's base directory, so moving the
                // install folder changes it.
                var currentAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe);

                // Clean orphaned entries: remove any "beltetro.name VPN*" values whose target file no longer exists.
                CleanupOrphanedAutostartEntries(key, currentAppPath);

                if (isAutoLaunchSetting)
                {
                    var currentValue = key.GetValue("beltetro.name VPN") as string;
                    if (!string.IsNullOrEmpty(currentValue) &&
                        !currentValue.Equals(currentAppPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation($"Autostart path mismatch. Existing: \"{currentValue}\". Updating to: \"{currentAppPath}\".");
                    }
                    // Always rewritten, so an entry pointing to an older location is replaced with
                    // the current path.
                    key.SetValue("beltetro.name VPN", currentAppPath);
                    // Explorer keeps per-entry startup approval state here; deleting the app's
                    // value removes any state recorded for the entry.
                    using var approvedKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run", true);
                    if (approvedKey != null && approvedKey.GetValue("beltetro.name VPN") != null)
                    {
                        approvedKey.DeleteValue("beltetro.name VPN", throwOnMissingValue: false);
                    }
                }
                else
                {
                    if (key.GetValue("beltetro.name VPN") != null)
                    {
                        key.DeleteValue("beltetro.name VPN", throwOnMissingValue: false);
                    }
                    // Exceptions from this StartupApproved cleanup are swallowed here, so they
                    // neither reach the outer catch nor reset the setting.
                    try
                    {
                        using var approvedKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run", true);
                        if (approvedKey != null && approvedKey.GetValue("beltetro.name VPN") != null)
                        {
                            approvedKey.DeleteValue("beltetro.name VPN", throwOnMissingValue: false);
                        }
                    }
                    catch { }
                }
            }

            _logger.LogInformation($"Autolaunch {(isAutoLaunchSetting ? "enabled" : "disabled")}.");
            return true;
        }
        catch (Exception ex)
        {
            // Any registry exception from the main key ends here; the message asks for
            // SystemLaunch to be set back to false, flagged WithError.
            _logger.LogError("Failed to setup Autolaunch: " + ex.Message);
            // Send message that it process closed with error and reset the setting
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SystemLaunch", false) { WithError = true });
            return false;
        }
    }

    /// <summary>
    /// Removes "beltetro.name VPN*" values whose target executable no longer exists on disk.
    /// Prevents buildup of phantom autostart entries after version rename.
    /// </summary>
    private void CleanupOrphanedAutostartEntries(RegistryKey runKey, string currentAppPath)
    {
        try
        {
            // Taking the part before the first space gives "beltetro.name", so value names and
            // paths using only that prefix also count as the app's own.
            var oldAppName = "beltetro.name VPN".Split(' ')[0];
            // Value names starting with this name, or paths containing it, also count as the app's
            // own.
            var currentName = "beltetro.ellaLin";
            foreach (var valueName in runKey.GetValueNames())
            {
                var value = runKey.GetValue(valueName) as string;
                // Empty values and the entry already pointing at the current exe are skipped, so
                // the live entry is never deleted here.
                if (string.IsNullOrEmpty(value) || value.Equals(currentAppPath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only consider our own app's entries.
                var isOurEntry = valueName.StartsWith("beltetro.name VPN", StringComparison.OrdinalIgnoreCase)
                                 || valueName.StartsWith(oldAppName, StringComparison.OrdinalIgnoreCase)
                                 || valueName.StartsWith(currentName, StringComparison.OrdinalIgnoreCase);
                var pathContainsOurApp = value.IndexOf(oldAppName, StringComparison.OrdinalIgnoreCase) >= 0
                                         || value.IndexOf(currentName, StringComparison.OrdinalIgnoreCase) >= 0;

                // An entry qualifies by name prefix or by path; for example, a value named "Other"
                // with path C:\beltetro.ellaLin\x.exe still counts as the app's own.
                if (!isOurEntry && !pathContainsOurApp)
                    continue;

                // If target file exists or matches the current app path, keep the entry.
                if (!File.Exists(value))
                {
                    // Only a missing target triggers deletion; an existing file is kept even if it
                    // differs from the current path.
                    _logger.LogInformation($"Removing orphaned autostart entry \"{valueName}\" → \"{value}\" (file not found).");
                    try
                    {
                        // Each deletion has its own try, so one failure does not stop the scan of
                        // the remaining values.
                        runKey.DeleteValue(valueName, throwOnMissingValue: false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to delete orphaned autostart entry \"{valueName}\": {ex.Message}");
                    }
                }
                else
                {
                    _logger.LogInformation($"Keeping autostart entry \"{valueName}\" → \"{value}\" (file exists).");
                }
            }
        }
        catch (Exception ex)
        {
            // Errors while listing or reading the key are logged and swallowed, so
            // SetupSystemLaunch still goes on to write or remove the main entry.
            _logger.LogError("Error during orphaned autostart cleanup: " + ex.Message);
        }
    }
}
