using System.Net;
using System.Net.Sockets;
using beltetro.ellaLin.Core.Interop;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// A local network range that split tunnelling keeps off the VPN.
/// </summary>
public record LanRoute(string NetworkAddress, string Mask);

/// <summary>
/// What goes around the tunnel and what must stay in it. The server list names the VPN control
/// address (vpncp) and the routes that are only reachable through the tunnel; both are kept here
/// and become the forced-tunnel hosts of the protocol configs. On Windows it also keeps the host
/// routes that let the VPN endpoints bypass a WireGuard tunnel, and clears the default split
/// routes (0.0.0.0/1, 128.0.0.0/1) and the endpoint route that a stopped openvpn.exe left behind.
/// </summary>
public class VpnBypassProvider
{
    private const string OpenVpnAdapterName = "beltetro.name VPN";
    private const uint HostMask = uint.MaxValue;
    private const uint RouteTypeIndirect = 4;
    private const uint RouteProtocolNetMgmt = 3;

    public static readonly IReadOnlyList<LanRoute> LocalLanRoutes =
    [
        new("10.0.0.0", "255.0.0.0"),
        new("172.16.0.0", "255.240.0.0"),
        new("192.168.0.0", "255.255.0.0"),
        new("169.254.0.0", "255.255.0.0"),
        new("224.0.0.0", "240.0.0.0"),
    ];

    private static readonly uint HalfMask = IpHelperApiNative.ToNative(IPAddress.Parse("128.0.0.0"));

    private readonly object _gate = new();
    private readonly List<MibIpForwardRow> _bypassRoutes = [];
    private string? _openVpnEndpoint;

    public string? VpnCp { get; private set; }

    public IReadOnlyList<string> Routes { get; private set; } = [];

    /// <summary>
    /// The endpoint bypass routes go once the tunnel is down.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<VpnStateChangedMessage>(this, (_, message) =>
        {
            if (message.NewState == VpnState.Disconnected)
            {
                DisableRouting();
            }
        });
    }

    public void Update(string? vpnCp, IEnumerable<string>? routes)
    {
        VpnCp = string.IsNullOrWhiteSpace(vpnCp) ? null : vpnCp.Trim();
        Routes = routes?.Where(route => !string.IsNullOrWhiteSpace(route)).Select(route => route.Trim()).ToList() ?? [];
    }

    public void Clear() => Update(null, null);

    /// <summary>
    /// The IPv4 hosts that always go through the tunnel: the control address (its port dropped)
    /// and each route that is a single IPv4 address, once each, in that order.
    /// </summary>
    public static IReadOnlyList<string> GetForcedTunnelIpv4Hosts(string? vpnCp, IEnumerable<string>? routes)
    {
        return new[] { vpnCp }.Concat(routes ?? [])
            .Select(value => IPEndPoint.TryParse(value?.Trim() ?? string.Empty, out var endpoint) ? endpoint.Address : null)
            .Where(address => address?.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => address!.ToString())
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Routes each IPv4 endpoint through the physical default gateway, so that it stays reachable
    /// outside the tunnel.
    /// </summary>
    public void AddVpnEndpointBypassRoutes(IEnumerable<string> endpoints)
    {
        var gateway = FindPhysicalDefaultRoute();
        if (gateway is not { } defaultRoute)
        {
            ServiceLocator.Logger.LogError("VPN endpoint bypass: no physical default route was found.");
            return;
        }

        lock (_gate)
        {
            foreach (var endpoint in endpoints)
            {
                if (!IPAddress.TryParse(endpoint, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                var route = defaultRoute with
                {
                    Destination = IpHelperApiNative.ToNative(address),
                    Mask = HostMask,
                    Type = RouteTypeIndirect,
                    Protocol = RouteProtocolNetMgmt,
                    Age = 0,
                };
                var result = IpHelperApiNative.CreateIpForwardEntry(ref route);
                if (result == 0)
                {
                    _bypassRoutes.Add(route);
                }

                ServiceLocator.Logger.LogInformation($"VPN endpoint bypass route to {address}: {(result == 0 ? "added" : $"error {result}")}.");
            }
        }
    }

    /// <summary>
    /// Removes the endpoint bypass routes added by this run.
    /// </summary>
    public void DisableRouting()
    {
        lock (_gate)
        {
            foreach (var route in _bypassRoutes)
            {
                var row = route;
                IpHelperApiNative.DeleteIpForwardEntry(ref row);
            }

            _bypassRoutes.Clear();
        }
    }

    public void SetOpenVpnEndpoint(string? endpoint)
    {
        _openVpnEndpoint = endpoint;
    }

    /// <summary>
    /// Deletes the default split routes on the OpenVPN adapter and the host route to the last
    /// OpenVPN endpoint: what openvpn.exe adds and leaves when it is killed.
    /// </summary>
    public void RemoveDefaultSplitRoutes()
    {
        var endpoint = IPAddress.TryParse(_openVpnEndpoint, out var address) ? IpHelperApiNative.ToNative(address) : (uint?)null;
        var adapterIndex = GetOpenVpnAdapterIndex();
        foreach (var route in IpHelperApiNative.GetRoutes())
        {
            var isSplitRoute = route.InterfaceIndex == adapterIndex && IsDefaultSplitRoute(route);
            var isEndpointRoute = route.Destination == endpoint && route.Mask == HostMask;
            if (isSplitRoute || isEndpointRoute)
            {
                var row = route;
                IpHelperApiNative.DeleteIpForwardEntry(ref row);
            }
        }
    }

    /// <summary>
    /// False only when the OpenVPN adapter exists and lacks one of the two default split routes.
    /// </summary>
    public bool HasDefaultSplitRoutes()
    {
        if (GetOpenVpnAdapterIndex() is not { } adapterIndex)
        {
            return true;
        }

        return IpHelperApiNative.GetRoutes().Count(route => route.InterfaceIndex == adapterIndex && IsDefaultSplitRoute(route)) >= 2;
    }

    private static bool IsDefaultSplitRoute(MibIpForwardRow route)
        => route.Mask == HalfMask && (route.Destination == 0 || route.Destination == HalfMask);

    private static uint? GetOpenVpnAdapterIndex()
    {
        if (!OpenVpnProcessGuard.TryGetTapAdapterGuid(OpenVpnAdapterName, out var guid))
        {
            return null;
        }

        var adapter = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(networkInterface => Guid.TryParse(networkInterface.Id, out var id) && id == guid);
        return (uint?)adapter?.GetIPProperties().GetIPv4Properties()?.Index;
    }

    /// <summary>
    /// The default route with the lowest metric on an adapter that NetworkProvider counts as
    /// physical.
    /// </summary>
    private static MibIpForwardRow? FindPhysicalDefaultRoute()
    {
        var physicalIndexes = NetworkProvider.GetPhysicalInterfaces()
            .Select(networkInterface => (uint)networkInterface.GetIPProperties().GetIPv4Properties().Index)
            .ToHashSet();
        return IpHelperApiNative.GetRoutes()
            .Where(route => route.Destination == 0 && route.Mask == 0 && physicalIndexes.Contains(route.InterfaceIndex))
            .OrderBy(route => route.Metric1)
            .Cast<MibIpForwardRow?>()
            .FirstOrDefault();
    }
}
