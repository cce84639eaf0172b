/*
 * Ensures a TAP virtual adapter with the application's name exists and is usable before OpenVPN
 * starts, using tapctl.exe, pnputil.exe, netsh and the registry. PrepareTapAdapter lists the
 * virtual interfaces and hands them to TryEnableTap, which creates a missing adapter, reinstalls
 * one that is in use, or leaves a ready one alone. RunProcess is the shared launcher; it turns any
 * stderr output into a TapException, which is what triggers the delete, driver install and
 * re-create fallback in ReinstallTapAdapter. All progress goes through the static Logger delegate,
 * which OpenVpnClient instances attach to.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using VpnManager.OpenVPN.Core.Exceptions;

namespace VpnManager.OpenVPN.Core.Tap
{
    public static class TapAdapterController
    {
        internal delegate void LogDelegate(string message, string prefix = "[OpenVPN]", string? fileName = null);
        /// <summary>
        /// Null until a client subscribes; until then, Log drops messages silently.
        /// </summary>
        internal static LogDelegate Logger { get; set; }

        internal static readonly string TapAdapterName = "TAP-Windows Adapter";

        // Interface type reported by virtual (TAP) adapters
        private const NetworkInterfaceType VirtualInterfaceType = (NetworkInterfaceType)53;

        /// <summary>
        /// Deletes the adapter by name; any stderr output from tapctl surfaces as a TapException.
        /// </summary>
        public static void DeleteTapAdapter(string ovpnFolderPath, string adapterName)
        {
            RunProcess(Path.Combine(ovpnFolderPath, "tapctl.exe"), $"delete \"{adapterName}\"");
        }

        /// <summary>
        /// TapException is rethrown unchanged. Any other exception triggers a reinstall only when
        /// no matching virtual adapter is found. If that reinstall fails,
        /// FailedToCreateTapException is thrown; if an adapter is found, the error is swallowed.
        /// </summary>
        internal static void PrepareTapAdapter(string ovpnFolderPath, string adapterName, string displayName)
        {
            try
            {
                var tapInterfaces = SelectTapInterfaces();
                TryEnableTap(tapInterfaces, ovpnFolderPath, adapterName, displayName);
            }
            catch (TapException)
            {
                // Specific TAP errors - let them be handled by the caller
                throw;
            }
            catch (Exception ex)
            {
                Log($"Unexpected error while preparing TAP adapter: {ex.Message}");
                // Only fallback to reinstall if we couldn't find any existing adapter
                if (!IsTapAdapterInstalled(adapterName) && !ReinstallTapAdapter(ovpnFolderPath, adapterName))
                {
                    throw new FailedToCreateTapException("Fallback case failed!");
                }
            }
        }

        /// <summary>
        /// Needs both the virtual interface type and a case-insensitive substring match. For
        /// example, "App OpenVPN Adapter" matches an interface named "App OpenVPN Adapter #2".
        /// Enumeration errors count as not installed.
        /// </summary>
        private static bool IsTapAdapterInstalled(string adapterName)
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(a =>
                        a.NetworkInterfaceType == VirtualInterfaceType
                        && a.Name.IndexOf(adapterName, StringComparison.InvariantCultureIgnoreCase) >= 0) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the first adapter whose Name contains adapterName. SelectTapInterfaces sets status
        /// 2 for an Up interface and 7 otherwise, so an Up adapter is treated as busy and
        /// reinstalled, and one that is not Up counts as ready.
        /// </summary>
        private static void TryEnableTap(List<TapNetworkAdapter> s_tapInterfaces, string ovpnFolderPath, string adapterName, string displayName)
        {
            try
            {
                var tapInterface = s_tapInterfaces.FirstOrDefault(a => a.Name?.IndexOf(adapterName, StringComparison.InvariantCultureIgnoreCase) >= 0);

                if (tapInterface == null)
                {
                    Log("No TAP adapters detected. Creating...");
                    RunProcess(Path.Combine(ovpnFolderPath, "tapctl.exe"), $"create --name \"{adapterName}\"");
                    
                    // Now change the display name if one was provided
                    if (!string.IsNullOrWhiteSpace(displayName))
                    {
                        // The list is taken again because the one passed in predates the create.
                        // Renaming happens only when a non-blank display name was given.
                        var newAdapter = SelectTapInterfaces().FirstOrDefault(a => a.Name.IndexOf(adapterName, StringComparison.InvariantCultureIgnoreCase) >= 0);
                        if (newAdapter != null)
                            ChangeAdapterDisplayName(newAdapter.Guid, displayName);
                    }
                }
                else
                {
                    if (tapInterface.IsBusy())
                    {
                        Log("Found busy TAP adapter. Preparing...");

                        if (!ReinstallTapAdapter(ovpnFolderPath, adapterName))
                            throw new FailedToEnableTapException("Failed to free TAP adapter.");
                    }
                    else if (tapInterface.IsReadyToConnect())
                    {
                        Log($"Found ready-to-connect TAP adapter: {tapInterface.DisplayName}. GUID: {tapInterface.Guid}");
                    }
                    else
                    {
                        Log($"Found TAP adapter: {tapInterface.DisplayName} GUID: {tapInterface.Guid}. Status: {tapInterface.ConnectionStatus}");
                        RunProcess("netsh", $"interface set interface \"{tapInterface.Name}\" enable");
                    }
                }
            }
            catch (TapException ex)
            {
                Log(ex.Message ?? "");
                if (!ReinstallTapAdapter(ovpnFolderPath, adapterName))
                    throw new FailedToEnableTapException("TAP adapter creation and reinstall both failed.");
            }
            catch
            {
                throw new FailedToEnableTapException();
            }
        }

        /// <summary>
        /// Runs delete (errors ignored), then pnputil driver install, then tapctl create, then sets
        /// the new adapter's display name to adapterName. Any failure after the delete is logged
        /// and reported as false instead of thrown.
        /// </summary>
        private static bool ReinstallTapAdapter(string ovpnFolderPath, string adapterName)
        {
            try
            {
                string tapCtl = Path.Combine(ovpnFolderPath, "tapctl.exe");

                try
                {
                    DeleteTapAdapter(ovpnFolderPath, adapterName);
                } catch {} // Ignore errors, the adapter may not exist yet.

                InstallTapDriver(ovpnFolderPath);
                RunProcess(tapCtl, $"create --name \"{adapterName}\"");
                
                // Set the display name of the new adapter
                var newAdapter = SelectTapInterfaces().FirstOrDefault(a => a.Name.IndexOf(adapterName, StringComparison.InvariantCultureIgnoreCase) >= 0);
                if (newAdapter != null)
                    ChangeAdapterDisplayName(newAdapter.Guid, adapterName);
                
                return true;
            }
            catch (Exception ex)
            {
                Log($"Failed to prepare TAP Adapter: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Takes the first .inf file in the chosen drivers folder. If there is none, the resulting
        /// FileNotFoundException makes ReinstallTapAdapter return false.
        /// </summary>
        private static void InstallTapDriver(string ovpnFolderPath)
        {
            string driversPath = GetDriversFolder(ovpnFolderPath);
            string infPath = Directory.GetFiles(driversPath, "*.inf").FirstOrDefault()
                ?? throw new FileNotFoundException("Missing .inf driver file!");

            RunProcess("pnputil.exe", $"-a \"{infPath}\"");
        }

        /// <summary>
        /// Blocks until the child exits. Success is judged only by stderr: any non-whitespace text
        /// throws TapException, whatever the exit code, and stdout is read but ignored.
        /// </summary>
        private static void RunProcess(string file, string arguments)
        {
            Log($"Starting process {file} with arguments {arguments}");

            var startInfo = new ProcessStartInfo
            {
                FileName = file,
                Arguments = arguments,
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Both pipes are drained before waiting so a full pipe buffer cannot block the child.
            var stdErrTask = process.StandardError.ReadToEndAsync();
            var stdOut = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            var stdErr = stdErrTask.Result;

            if (!string.IsNullOrWhiteSpace(stdErr))
                throw new TapException($"Errors occured in {file}: {stdErr}");
        }

        private static string GetDriversFolder(string ovpnFolderPath)
        {
            // A missing driver folder makes GetDirectories throw, and that exception reaches the
            // caller.
            string baseDriver = Path.Combine(ovpnFolderPath, "driver");

            // If no installed OS-spesific drivers, use directly
            var installedFolders =
                Directory.GetDirectories(baseDriver)
                .Select(Path.GetFileName)
                .Where(name => name?.StartsWith("win", StringComparison.OrdinalIgnoreCase) == true)
                .ToList();

            if (installedFolders.Count == 0)
                return baseDriver;

            // Else, match version
            var version = Environment.OSVersion.Version;

            // Picks the subfolder by OS version. For example, 6.1 gives Win7, 10.0.22631 gives
            // Win11 because its build is at least 22000, and 10.0.19045 gives Win10.
            if (version.Major == 6 && (version.Minor == 1 || version.Minor == 0))
                return Path.Combine(baseDriver, "Win7");

            if (version.Build >= 22000)
                return Path.Combine(baseDriver, "Win11");

            return Path.Combine(baseDriver, "Win10");
        }

        /// <summary>
        /// Keeps only interfaces of VirtualInterfaceType, storing Id as Guid and Description as
        /// DisplayName. Status is 2 for OperationalStatus.Up and 7 for every other status.
        /// </summary>
        private static List<TapNetworkAdapter> SelectTapInterfaces()
        {
            var tapInterfaces = new List<TapNetworkAdapter>();
            var adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var adapter in adapters)
            {
                if (adapter.NetworkInterfaceType == VirtualInterfaceType)
                {
                    int connectionStatus = adapter.OperationalStatus == OperationalStatus.Up ? 2 : 7;
                    tapInterfaces.Add(new TapNetworkAdapter(adapter.Id, adapter.Name, adapter.Description, connectionStatus));
                }
            }
            return tapInterfaces;
        }

        /// <summary>
        /// Follows the adapter GUID's Connection key to its PnpInstanceID, writes FriendlyName
        /// under that device's Enum key, then restarts the device. A missing key, missing value or
        /// any exception is only logged, so a failed rename never stops the connect.
        /// </summary>
        private static void ChangeAdapterDisplayName(string adapterGuid, string newDisplayName)
        {
            try
            {
                Log($"Attempting to change adapter display name for GUID: {adapterGuid} to: {newDisplayName}");
                
                // The adapter's connection key holds its PNP device ID
                string adapterRegistryPath = $@"SYSTEM\CurrentControlSet\Control\Network\{{4D36E972-E325-11CE-BFC1-08002BE10318}}\{adapterGuid}\Connection";
                
                using (var adapterKey = Registry.LocalMachine.OpenSubKey(adapterRegistryPath))
                {
                    if (adapterKey == null)
                    {
                        Log($"Connection registry key not found for GUID: {adapterGuid}");
                        return;
                    }
                    
                    // First, let's read the actual PNP device ID
                    string? pnpDeviceId = adapterKey.GetValue("PnpInstanceID") as string;
                    if (string.IsNullOrEmpty(pnpDeviceId))
                    {
                        Log("PnpInstanceID not found in registry");
                        return;
                    }
                    
                    Log($"PNP Device ID: {pnpDeviceId}");
                    
                    // Open the device registry key
                    string deviceRegistryPath = $@"SYSTEM\CurrentControlSet\Enum\{pnpDeviceId}";
                    
                    using (var deviceKey = Registry.LocalMachine.OpenSubKey(deviceRegistryPath, writable: true))
                    {
                        if (deviceKey == null)
                        {
                            Log($"Could not open device registry key: {deviceRegistryPath}");
                            return;
                        }
                        
                        // Set FriendlyName (which is what Device Manager shows)
                        deviceKey.SetValue("FriendlyName", newDisplayName);
                        
                        Log($"Updated FriendlyName to: {newDisplayName}");
                        
                        // Restart the network adapter device to force Windows to re-enumerate it
                        RestartNetworkAdapter(pnpDeviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to change adapter display name: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Tries pnputil /restart-device first and accepts it only on exit code 0, then waits 2 s.
        /// Otherwise it disables and re-enables the interface through netsh, waiting 2 s after each
        /// step, which adds about 4 s of blocking. Every failure ends as a log line.
        /// </summary>
        private static void RestartNetworkAdapter(string pnpDeviceId)
        {
            try
            {
                Log($"Restarting device: {pnpDeviceId}");

                // First, try using pnputil which is most reliable for restarting devices
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "pnputil.exe",
                        Arguments = $"/restart-device \"{pnpDeviceId}\"",
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        RedirectStandardOutput = true
                    };

                    using (var process = new Process { StartInfo = startInfo })
                    {
                        process.Start();
                        var stdErrTask = process.StandardError.ReadToEndAsync();
                        var stdOut = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        var stdErr = stdErrTask.Result;

                        if (process.ExitCode == 0)
                        {
                            Log($"Device restarted successfully using pnputil: {stdOut}");

                            // Give Windows time to update the UI
                            System.Threading.Thread.Sleep(2000);
                            return;
                        }

                        Log($"pnputil failed: {stdErr}");
                    }
                }
                catch (Exception ex)
                {
                    Log($"pnputil not available: {ex.Message}");
                }

                // If pnputil failed, try disabling and re-enabling the adapter
                try
                {
                    // netsh needs the connection name rather than the PNP ID, so the name is
                    // looked up in the registry.
                    string? adapterName = GetAdapterNameByPnpDeviceId(pnpDeviceId);

                    if (adapterName == null)
                    {
                        Log("Could not find adapter name for netsh fallback");
                        return;
                    }

                    RunProcess("netsh", $"interface set interface \"{adapterName}\" disable");
                    Log("Adapter disabled via netsh");

                    System.Threading.Thread.Sleep(2000);

                    RunProcess("netsh", $"interface set interface \"{adapterName}\" enable");
                    Log("Adapter enabled via netsh");

                    // Give Windows time to update the UI
                    System.Threading.Thread.Sleep(2000);
                }
                catch (Exception ex)
                {
                    Log($"netsh disable/enable failed: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to restart device: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Scans each adapter GUID's Connection subkey for a case-insensitive PnpInstanceID match
        /// and returns its Name value. It returns null when nothing matches, the root key is
        /// missing or the registry throws.
        /// </summary>
        private static string? GetAdapterNameByPnpDeviceId(string pnpDeviceId)
        {
            try
            {
                // Search through network adapters to find the one with matching PNP device ID
                string adapterRegistryPath = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

                using (var networkKey = Registry.LocalMachine.OpenSubKey(adapterRegistryPath))
                {
                    if (networkKey == null)
                        return null;

                    foreach (var adapterGuid in networkKey.GetSubKeyNames())
                    {
                        using (var connectionKey = networkKey.OpenSubKey($@"{adapterGuid}\Connection"))
                        {
                            if (connectionKey == null)
                                continue;

                            string? currentPnpId = connectionKey.GetValue("PnpInstanceID") as string;

                            if (string.Equals(currentPnpId, pnpDeviceId, StringComparison.OrdinalIgnoreCase))
                            {
                                // Found the matching adapter
                                return connectionKey.GetValue("Name") as string;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors
            }

            return null;
        }
        
        /// <summary>
        /// Uses the delegate's default prefix and no file name.
        /// </summary>
        private static void Log(string msg) => Logger?.Invoke(msg);
    }
}
