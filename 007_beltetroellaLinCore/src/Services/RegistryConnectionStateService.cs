/*
 * Keeps the last VPN connection state under a per-user registry key so it can be restored later.
 * SaveConnectionState records CONNECTED with a server id, or DISCONNECTED without one.
 * GetLastConnectionState reports a connection only while the IsUpgrading value is the DWORD 1, and
 * ClearConnectionState removes that flag together with both state values. Registry errors are
 * logged and never thrown to the caller.
 */
using Microsoft.Win32;
using beltetro.ellaLin.Models.Interfaces;

namespace beltetro.ellaLin.Core.Services;

public class RegistryConnectionStateService : IRegistryConnectionStateService
{
    private readonly ILogger _logger;
    private const string RegistryKeyPath = @"SOFTWARE\beltetro.name VPN 3.0";
    private const string LastConnectedStateKey = "LastConnectedState";
    private const string LastConnectedServerIdKey = "LastConnectedServerId";
    private const string IsUpgradingKey = "IsUpgrading";

    public RegistryConnectionStateService(ILogger logger)
    {
        _logger = logger;
    }

    public void SaveConnectionState(bool isConnected, int serverId = -1)
    {
        try
        {
            // The key is opened for writing but never created here, so if it is absent nothing is
            // saved and nothing is logged.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);

            if (key == null)
            {
                return;
            }

            if (isConnected)
            {
                key.SetValue(LastConnectedStateKey, "CONNECTED", RegistryValueKind.String);
                // The default serverId of -1 is stored as a DWORD just like a real id.
                key.SetValue(LastConnectedServerIdKey, serverId, RegistryValueKind.DWord);
                _logger.LogInformation($"Saved connection state: CONNECTED, Server ID: {serverId}");
            }
            else
            {
                key.SetValue(LastConnectedStateKey, "DISCONNECTED", RegistryValueKind.String);
                // Passing false means a value that is already missing raises no error.
                key.DeleteValue(LastConnectedServerIdKey, false);
                _logger.LogInformation("Saved connection state: DISCONNECTED");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to save connection state to registry: " + ex.Message);
        }
    }

    public (bool IsConnected, int ServerId) GetLastConnectionState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
            // When the key is absent, key is null, the lookups yield null, and the method falls
            // through to the not-connected result.
            var isUpgrading = key?.GetValue(IsUpgradingKey);

            // The flag must read back as an int equal to 1; a DWORD value reads as int, while a
            // string "1" fails this check.
            if (isUpgrading is not int || (int)isUpgrading != 1)
            {
                return (false, -1);
            }

            var state = key?.GetValue(LastConnectedStateKey) as string;
            var serverId = key?.GetValue(LastConnectedServerIdKey);

            // The comparison is case-sensitive; a state of "CONNECTED" with server id 42 returns
            // (true, 42), and a non-numeric string id makes Convert throw, which is caught and
            // logged.
            if (state == "CONNECTED" && serverId != null)
            {
                _logger.LogInformation($"Retrieved connection state: CONNECTED, Server ID: {serverId}");

                return (true, Convert.ToInt32(serverId));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to retrieve connection state from registry: " + ex.Message);
        }

        // Reached for DISCONNECTED, a missing server id or a caught exception.
        return (false, -1);
    }

    public void ClearConnectionState()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);

            if (key != null)
            {
                // Removing IsUpgrading means later reads return (false, -1) until that flag is set
                // to 1 again.
                key.DeleteValue(IsUpgradingKey, false);
                key.DeleteValue(LastConnectedStateKey, false);
                key.DeleteValue(LastConnectedServerIdKey, false);
                _logger.LogInformation("Cleared connection state from registry");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to clear connection state from registry: " + ex.Message);
        }
    }
}
