using System.Net;
using System.Net.Sockets;
using beltetro.ellaLin.Core.Services;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Picks a per-launch loopback <c>127.0.0.x:port</c> for the embedded <c>xray.exe</c>'s inbound,
/// so its listener is isolated from any orphaned xray binaries that may still be running from
/// previous launches. Using a fresh IP and port for every launch makes a clash with stale
/// processes unlikely.
/// </summary>
public class XrayLoopbackEndpointProvider
{
    private const int MinOctet = 2;
    private const int MaxOctet = 250;

    /// <summary>
    /// Both bounds are inclusive because of the +1 below, so ports run from 10000 to 32000.
    /// </summary>
    private const int MinPort = 10_000;
    private const int MaxPort = 32_000;

    // Hard safety bound so a pathological environment cannot loop forever; in practice
    // the loop terminates after the first attempt unless an earlier xray.exe is still
    // holding the chosen socket from a prior launch.
    private const int MaxAttempts = 50;

    private string? _localIp;
    private int _localPort;
    private bool _initialized;

    public string LocalIp
    {
        get
        {
            if (!_initialized)
            {
                throw new InvalidOperationException($"{nameof(XrayLoopbackEndpointProvider)}.{nameof(Initialize)}() must be called before use.");
            }
            return _localIp!;
        }
    }

    public int LocalPort
    {
        get
        {
            if (!_initialized)
            {
                throw new InvalidOperationException($"{nameof(XrayLoopbackEndpointProvider)}.{nameof(Initialize)}() must be called before use.");
            }
            return _localPort;
        }
    }

    /// <summary>
    /// Initialize only has an effect on the first successful call; after that, the endpoint stays
    /// fixed for this instance. If the fallback bind throws, the exception propagates and
    /// _initialized stays false, so a later call tries again.
    /// </summary>
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Random.Shared.Next(min, max) excludes max, so octet is in [MinOctet, MaxOctet].
            var octet = Random.Shared.Next(MinOctet, MaxOctet + 1);
            var port = Random.Shared.Next(MinPort, MaxPort + 1);
            var candidateIp = IPAddress.Parse($"127.0.0.{octet}");

            if (TryBindLoopback(candidateIp, port))
            {
                _localIp = candidateIp.ToString();
                _localPort = port;
                _initialized = true;
                ServiceLocator.Logger.LogInformation($"Xray loopback endpoint chosen: {_localIp}:{_localPort}");
                return;
            }
        }

        // Last-resort fallback: ask the OS for any free port on loopback.
        ServiceLocator.Logger.LogInformation($"Failed to find a free loopback endpoint after {MaxAttempts} attempts. Falling back to OS-assigned port on {IPAddress.Loopback}.");
        // Port 0 asks the OS for any free port. The listener is stopped right after, so the port
        // is free but not reserved for xray.
        var fallbackListener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            fallbackListener.Start();
            _localIp = IPAddress.Loopback.ToString();
            // LocalEndpoint reports the OS-assigned port only after Start; before that it still
            // holds 0.
            _localPort = ((IPEndPoint)fallbackListener.LocalEndpoint).Port;
        }
        finally
        {
            fallbackListener.Stop();
        }

        _initialized = true;
        ServiceLocator.Logger.LogInformation($"Xray loopback endpoint chosen (fallback): {_localIp}:{_localPort}");
    }

    /// <summary>
    /// Tries to bind a TCP listener to <paramref name="ip"/>:<paramref name="port"/>.
    /// Returns <c>false</c> on any error (typically due to a port that's already in use
    /// by an orphaned xray.exe from a prior launch).
    /// </summary>
    private static bool TryBindLoopback(IPAddress ip, int port)
    {
        TcpListener? listener = null;
        try
        {
            listener = new TcpListener(ip, port);
            // Explicitly disable SO_REUSEADDR to ensure exclusive bind semantics.
            listener.Server.SetSocketOption(
                SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress,
                false);
            listener.Start();
            // The listener is closed by the finally block so the port is free for the
            // subsequent xray.exe launch. We can't keep the listener bound while xray
            // starts (xray has no way to inherit our handle), so a small race window
            // between this bind/free cycle and xray's actual launch remains.
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                listener?.Stop();
            }
            catch
            {
                // Nothing useful can be done if closing the listener itself fails.
            }
        }
    }
}
