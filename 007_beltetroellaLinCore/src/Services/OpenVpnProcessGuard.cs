using System.Diagnostics;
using System.Net.NetworkInformation;
using beltetro.ellaLin.Models.Constants;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// Looks after what openvpn.exe leaves on the machine: processes of the program's OpenVPN folder
/// that outlived their session, and the TAP adapter that the OpenVPN client names in its config
/// (created with the folder's tapctl.exe, its driver installed with pnputil when missing).
/// </summary>
public static class OpenVpnProcessGuard
{
    private const int ErrorSuccessRebootRequired = 3010;

    /// <summary>
    /// Set once the TAP driver was installed and Windows asked for a restart; the adapter cannot
    /// be used until then.
    /// </summary>
    public static bool IsTapRestartPending { get; private set; }

    /// <summary>
    /// Kills the openvpn.exe processes started from the program's OpenVPN folder.
    /// </summary>
    public static void KillOrphans()
    {
        foreach (var process in Process.GetProcessesByName("openvpn"))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path != null && path.StartsWith(Constants.OpenVpnFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(2000);
                        ServiceLocator.Logger.LogInformation($"Stopped a leftover openvpn.exe (pid {process.Id}).");
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"Could not stop openvpn.exe (pid {process.Id}): {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// The adapter whose connection name is adapterName; its Id is the interface GUID.
    /// </summary>
    public static bool TryGetTapAdapterGuid(string adapterName, out Guid guid)
    {
        guid = Guid.Empty;
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(networkInterface => string.Equals(networkInterface.Name, adapterName, StringComparison.OrdinalIgnoreCase));
        return adapter != null && Guid.TryParse(adapter.Id, out guid);
    }

    /// <summary>
    /// True when the adapter exists or was created. Otherwise error says why, and restartRequired
    /// tells that Windows must restart first.
    /// </summary>
    public static bool EnsureTapAdapter(string adapterName, out string? error, out bool restartRequired)
    {
        error = null;
        restartRequired = false;
        if (TryGetTapAdapterGuid(adapterName, out _))
        {
            IsTapRestartPending = false;
            return true;
        }

        if (IsTapRestartPending)
        {
            restartRequired = true;
            error = "The TAP driver is installed but needs a Windows restart.";
            return false;
        }

        try
        {
            var tapctl = Path.Combine(Constants.OpenVpnFolder, "tapctl.exe");
            if (Run(tapctl, $"create --name \"{adapterName}\"") != 0)
            {
                // The driver is missing: install it, then create the adapter once more.
                var infPath = Directory.GetFiles(GetDriverFolder(), "*.inf").FirstOrDefault()
                    ?? throw new FileNotFoundException("The TAP driver (.inf) is missing from the OpenVPN folder.");
                if (Run("pnputil.exe", $"/add-driver \"{infPath}\" /install") == ErrorSuccessRebootRequired)
                {
                    IsTapRestartPending = restartRequired = true;
                    error = "The TAP driver was installed and needs a Windows restart.";
                    return false;
                }

                Run(tapctl, $"create --name \"{adapterName}\"");
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }

        if (TryGetTapAdapterGuid(adapterName, out _))
        {
            return true;
        }

        error = $"The TAP adapter '{adapterName}' could not be created.";
        return false;
    }

    /// <summary>
    /// The driver folder of the Windows version when the OpenVPN folder has one per version.
    /// </summary>
    private static string GetDriverFolder()
    {
        var baseFolder = Path.Combine(Constants.OpenVpnFolder, "driver");
        var version = Environment.OSVersion.Version;
        var versionFolder = Path.Combine(baseFolder,
            version.Build >= 22000 ? "Win11" : version.Major == 6 && version.Minor <= 1 ? "Win7" : "Win10");
        return Directory.Exists(versionFolder) ? versionFolder : baseFolder;
    }

    private static int Run(string fileName, string arguments)
    {
        ServiceLocator.Logger.LogInformation($"Running {Path.GetFileName(fileName)} {arguments}");
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true, UseShellExecute = false })
            ?? throw new InvalidOperationException($"{fileName} did not start.");
        process.WaitForExit();
        return process.ExitCode;
    }
}
