using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace beltetro.ellaLin.Infrastructure.Helpers;

/// <summary>
/// Turns the user's system proxy off again (the XRay connection points it at its local port), so
/// that an exit, a crash or the end of the session leaves no proxy behind. The server and bypass
/// list are kept.
/// </summary>
public static class ProxyCleanupHelper
{
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    public static void DisableSystemProxy()
    {
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true);
        if (key == null)
            return;

        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        // WinINet-based programs reread the settings once told they changed.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }
}
