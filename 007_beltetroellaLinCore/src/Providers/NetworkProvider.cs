using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Whether the machine has a working network, read from its adapters: one that is up, is no
/// loopback or tunnel, and has an IPv4 gateway. The timer polls it; changes go out as messages.
/// It also watches the routes of an OpenVPN session: when Windows removes them the session is
/// restarted, and when that keeps happening it is stopped.
/// </summary>
public class NetworkProvider
{
    /// <summary>
    /// Route losses within this window count together; the one past the limit stops the session.
    /// </summary>
    private static readonly TimeSpan RouteLossWindow = TimeSpan.FromMinutes(10);
    private const int MaxOpenVpnRouteRestarts = 2;

    private readonly Queue<DateTimeOffset> _routeLosses = new();
    private string _networkId = string.Empty;

    public NetworkStatus NetworkStatus { get; private set; }

    public void Initialize()
    {
        NetworkStatus = ReadNetworkStatus();
        _networkId = GetCurrentNetworkIdentifier();
        ServiceLocator.Logger.LogInformation($"Network status at start: {NetworkStatus}.");
    }

    /// <summary>
    /// Reads the status again. With listenToChanges a change of the status or of the network
    /// identifier is announced; without it the status is only updated.
    /// </summary>
    public Task CheckAndUpdateNetworkStatusAsync(bool listenToChanges = false)
    {
        var status = ReadNetworkStatus();
        var statusChanged = status != NetworkStatus;
        NetworkStatus = status;

        var networkId = GetCurrentNetworkIdentifier();
        var networkChanged = networkId != _networkId;
        _networkId = networkId;

        if (listenToChanges && statusChanged)
        {
            ServiceLocator.Logger.LogInformation($"Network status changed to {status}.");
            WeakReferenceMessenger.Default.Send(new NetworkAvailabilityChangedMessage(status));
        }

        if (listenToChanges && networkChanged)
        {
            WeakReferenceMessenger.Default.Send(new NetworkIdentifierChangedMessage(networkId));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The adapter and gateway that carry the traffic outside the tunnel; empty without network.
    /// </summary>
    public string GetCurrentNetworkIdentifier()
    {
        var adapter = GetPhysicalInterfaces().FirstOrDefault();
        return adapter == null ? string.Empty : $"{adapter.Id}|{GetIpv4Gateway(adapter)}";
    }

    /// <summary>
    /// After sleep the adapters are read at once, and a broken session is retried without
    /// waiting out its backoff.
    /// </summary>
    public void OnSystemResumed(TimeSpan gap)
    {
        _ = CheckAndUpdateNetworkStatusAsync(listenToChanges: true);
        if (ServiceLocator.VpnService.IsConnectionBroken)
        {
            ProviderLocator.ReconnectProvider.RequestAttemptNow();
        }
    }

    /// <summary>
    /// While an OpenVPN session is up, checks that its default split routes are still there.
    /// </summary>
    public void WatchOpenVpnRoutes()
    {
        if (ServiceLocator.VpnService is not VpnService vpnService
            || vpnService.CurrentProtocol is not (VpnProtocol.OpenVPN or VpnProtocol.Chameleon)
            || vpnService.CurrentState != VpnState.Connected
            || vpnService.IsConnectionBroken
            || ProviderLocator.VpnBypassProvider.HasDefaultSplitRoutes())
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        while (_routeLosses.Count > 0 && now - _routeLosses.Peek() > RouteLossWindow)
        {
            _routeLosses.Dequeue();
        }

        _routeLosses.Enqueue(now);
        var operationSeq = vpnService.OperationSequence;
        if (_routeLosses.Count > MaxOpenVpnRouteRestarts)
        {
            _routeLosses.Clear();
            vpnService.StopOpenVpnSessionForRouteLoss(operationSeq);
        }
        else
        {
            vpnService.RestartOpenVpnSession(operationSeq, "Windows removed the OpenVPN routes");
        }
    }

    internal static NetworkStatus ReadNetworkStatus()
        => GetPhysicalInterfaces().Any() ? NetworkStatus.Available : NetworkStatus.Unavailable;

    internal static IEnumerable<NetworkInterface> GetPhysicalInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                              && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp)
                              && GetIpv4Gateway(adapter) != null);
    }

    private static IPAddress? GetIpv4Gateway(NetworkInterface adapter)
    {
        return adapter.GetIPProperties().GatewayAddresses
            .Select(gateway => gateway.Address)
            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any));
    }
}
