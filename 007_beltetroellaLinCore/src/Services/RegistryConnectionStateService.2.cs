/*
 * Keeps the last connection state in values under a per-user registry key and reads it back. Save,
 * read and clear all open the key without creating it, so each does nothing if the key is missing.
 * The read only returns a saved connection while an IsUpgrading DWORD equal to 1 is present.
 * Exceptions are logged, not rethrown.
 */
using beltetro.ellaLin.Core.Services.Interfaces;
using beltetro.ellaLin.Models.Interfaces;
using Microsoft.Win32;
using System;

namespace beltetro.ellaLin.Core.Services
{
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
				using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
				{
					// The key is opened rather than created, so nothing is written if it does not
					// already exist.
					if (key == null) return;

					if (isConnected)
					{
						key.SetValue(LastConnectedStateKey, "CONNECTED", RegistryValueKind.String);
						// When no server id is passed, the default -1 is written as it stands.
						key.SetValue(LastConnectedServerIdKey, serverId, RegistryValueKind.DWord);
						_logger.LogInformation($"Saved connection state: CONNECTED, Server ID: {serverId}");
					}
					else
					{
						key.SetValue(LastConnectedStateKey, "DISCONNECTED", RegistryValueKind.String);
						// Passing false means a missing id value raises no exception.
						key.DeleteValue(LastConnectedServerIdKey, false);
						_logger.LogInformation("Saved connection state: DISCONNECTED");
					}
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
				using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false))
				{
					if (key == null) return (false, -1);

					// Only read if we are in an update state (resumed after restart)
					object? isUpgradingObj = key.GetValue(IsUpgradingKey);
					// The flag must read back as an int equal to 1, which a DWORD does. A missing
					// flag, a string "1" or a 0 all give (false, -1).
					if (isUpgradingObj is not int isUpgrading || isUpgrading != 1)
					{
						return (false, -1);
					}

					string? state = key.GetValue(LastConnectedStateKey) as string;
					object? serverIdObj = key.GetValue(LastConnectedServerIdKey);

					// Any other state, such as "DISCONNECTED", or a missing id falls through to
					// (false, -1).
					if (state == "CONNECTED" && serverIdObj != null)
					{
						_logger.LogInformation($"Retrieved connection state: CONNECTED, Server ID: {serverIdObj}");
						return (true, Convert.ToInt32(serverIdObj));
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to retrieve connection state from registry: " + ex.Message);
			}
			return (false, -1);
		}

		public void ClearConnectionState()
		{
			try
			{
				using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true))
				{
					if (key != null)
					{
						// Removing the flag makes later reads return (false, -1) until the flag is
						// set again, even after a new save.
						key.DeleteValue(IsUpgradingKey, false);
						key.DeleteValue(LastConnectedStateKey, false);
						key.DeleteValue(LastConnectedServerIdKey, false);
						_logger.LogInformation("Cleared connection state from registry");
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to clear connection state from registry: " + ex.Message);
			}
		}
	}
}
