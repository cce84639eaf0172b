namespace beltetro.ellaLin.Infrastructure.Helpers;

/// <summary>
/// Turns the user's system proxy off again (the XRay connection points it at its local port), so
/// that an exit, a crash or the end of the session leaves no proxy behind; the XRay client's own
/// reset does it.
/// </summary>
public static class ProxyCleanupHelper
{
    public static void DisableSystemProxy() => VpnManager.XRay.Core.XRayVpnClient.DisableSystemProxy();
}
