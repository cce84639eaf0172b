/*
 * Turns a firewall on or off that blocks all traffic except localhost, the local network, the
 * application's own executable and a gathered set of allowed networks. Initialize registers
 * messenger handlers and reads the stored mode. The handlers update _killSwitchMode or
 * _networkStatus and then call UpdateKillSwitch, which hands DenyInternet or AllowInternet to the
 * thread pool. The static Lock serializes building, rebuilding and removing the firewall along
 * with IsActive. The allowed set is gathered again on every build, and a server list that arrives
 * while the firewall is active triggers a rebuild so new server addresses get through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using H.Firewall;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using NetworkStatus = beltetro.ellaLin.Models.Enums.NetworkStatus;

namespace beltetro.ellaLin.Core.Providers;

public class KillSwitchProvider
{
    /// <summary>
    /// Static, so it serializes firewall changes across every instance.
    /// </summary>
    private static readonly object Lock = new();
    
    /// <summary>
    /// Non-null only while IsActive is true; closing its WfpSession and stopping it lifts the
    /// block.
    /// </summary>
    private HFirewall? _firewall;
    private KillSwitchMode _killSwitchMode = KillSwitchMode.Off;
    private NetworkStatus _networkStatus;
    
    /// <summary>
    /// Set when network availability changes before any servers exist, because a firewall built
    /// then would lack server addresses; OnServersLoaded consumes it.
    /// </summary>
    private bool _needUpdateWhenServersIsLoaded = false;
    
    public bool IsActive { get; private set; }

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<VpnStateChangedMessage>(this, OnVpnStateChanged);
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
        
        // The setting is stored as a byte and cast straight to KillSwitchMode, with 0 as the
        // default.
        _killSwitchMode = (KillSwitchMode)SettingsProvider.Instance.GetSetting<byte>("KillSwitch", 0);
    }

    private void DenyInternet()
    {
        lock (Lock)
        {
            // A second deny while active does nothing, so newly loaded servers need
            // RebuildFirewallAllowedNetworks to get through.
            if (IsActive) return;
            ApplyFirewall();
        }
    }

    private void ApplyFirewall()
    {
        // The executable is allowed so the application's own traffic keeps flowing while
        // everything else is blocked.
        var appPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe);

        var builder = new FirewallBuilder()
            .Block().All()
            .Allow().Localhost()
            .LocalAreaNetwork()
            .Application(appPath);

        var allowedIps = GetAllowedVpnEndpoints();

        foreach (var ipNetwork in allowedIps) 
            builder.RemoteSubNetwork(ipNetwork);

        // IsActive is set only after Build returns; if Build throws, the flag stays false and the
        // exception ends the Task.Run task.
        _firewall = builder.Build();
        IsActive = true;
    }

    /// <summary>
    /// Rebuilds the firewall with the current allowed VPN networks (e.g., after servers update).
    /// </summary>
    private void RebuildFirewallAllowedNetworks()
    {
        lock (Lock)
        {
            // Nothing to rebuild when inactive; the next DenyInternet gathers a fresh set anyway.
            if (!IsActive)
                return;

            // Teardown and rebuild happen under one lock hold, so no DenyInternet or AllowInternet
            // call can run between them.
            _firewall?.WfpSession.Close();
            _firewall?.Stop();
            _firewall = null;
            IsActive = false;

            ApplyFirewall();
        }
    }

    private void AllowInternet()
    {
        lock (Lock)
        {
            // No-op when the firewall is already off.
            if (IsActive)
            {
                _firewall?.WfpSession.Close();
                _firewall?.Stop();
                _firewall = null;
                IsActive = false;
            }
        }
    }
    
    /// <summary>
    /// Each source sits in its own try block, so a failure in one still leaves the others in the
    /// set. The HashSet collapses duplicate networks gathered from different sources.
    /// </summary>
    private HashSet<IPNetwork> GetAllowedVpnEndpoints()
    {
        var allowedNetworks = new HashSet<IPNetwork>();

        // Server IPs
        try
        {
            // Flattens every country group into one list of servers.
            var allServers = ServiceLocator.ServersService.ServersSource
                .SelectMany(countryServer => countryServer.Servers)
                .ToList();

            foreach (var server in allServers)
            {
                // Public IPs
                if (server.PublicIps != null)
                {
                    // Blank or unparsable entries are skipped without error.
                    foreach (var ip in server.PublicIps.Where(ip => !string.IsNullOrWhiteSpace(ip)))
                        if (IPAddress.TryParse(ip, out var ipAddress))
                            AddIpToSet(allowedNetworks, ipAddress);
                }

                // LAN IP
                if (!string.IsNullOrWhiteSpace(server.LanIp) && IPAddress.TryParse(server.LanIp, out var lanAddress))
                    AddIpToSet(allowedNetworks, lanAddress);

                // Services
                if (server.Services != null)
                {
                    // Only the Ip of each dictionary value is used; keys are ignored.
                    foreach (var service in server.Services.Values.Where(s => !string.IsNullOrWhiteSpace(s.Ip)))
                        if (service.Ip != null && IPAddress.TryParse(service.Ip, out var serviceAddress))
                            AddIpToSet(allowedNetworks, serviceAddress);
                }
            }
        }
        catch (Exception)
        {
            //ignore
        }

        // VPN service endpoint
        if (IPAddress.TryParse("10.117.0.1", out var serviceIp))
            AddIpToSet(allowedNetworks, serviceIp);

        // Domains resolve at build time, so only the addresses returned at that moment are
        // allowed. Null or blank settings are skipped in AddDomainIpsToSet.
        try
        {
            var apiDomain = SettingsProvider.Instance.GetSetting<string?>("ApiDomain");
            var websiteDomain = SettingsProvider.Instance.GetSetting<string?>("WebsiteDomain");

            AddDomainIpsToSet(apiDomain, allowedNetworks);
            AddDomainIpsToSet(websiteDomain, allowedNetworks);
            AddDomainIpsToSet("backup-host.example", allowedNetworks);
        }
        catch (Exception)
        {
            //ignore
        }

        // DNS servers
        try 
        {
            // Only interfaces that are up count; an interface whose properties throw contributes
            // nothing, and loopback resolvers are dropped because localhost is already allowed.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up);
            var dnsAddresses = interfaces.SelectMany<NetworkInterface, IPAddress>(n => {
                try { return n.GetIPProperties().DnsAddresses; }
                catch { return Array.Empty<IPAddress>(); }
            }).Where(a => !IPAddress.IsLoopback(a)).Distinct();

            foreach (var dns in dnsAddresses)
                AddIpToSet(allowedNetworks, dns);
        }
        catch (Exception) { /* ignore */ }

        // Private networks & multicast
        try
        {
            // Whole ranges: the three private IPv4 blocks and the IPv4 multicast block.
            allowedNetworks.Add(new IPNetwork(IPAddress.Parse("10.0.0.0"), 8));
            allowedNetworks.Add(new IPNetwork(IPAddress.Parse("172.16.0.0"), 12));
            allowedNetworks.Add(new IPNetwork(IPAddress.Parse("192.168.0.0"), 16));
            allowedNetworks.Add(new IPNetwork(IPAddress.Parse("224.0.0.0"), 4));
        }
        catch (Exception)
        {
            //ignore
        }

        return allowedNetworks;
    }

    private static void AddIpToSet(HashSet<IPNetwork> set, IPAddress address)
    {
        // Builds a single-host network: an IPv4 address becomes a /32, any other family a /128.
        var prefix = (byte)(address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
        set.Add(new IPNetwork(address, prefix));
    }

    private static void AddDomainIpsToSet(string? domain, HashSet<IPNetwork> set)
    {
        // A blank name is ignored, and resolution errors are swallowed so one unresolvable name
        // does not stop the build.
        if (string.IsNullOrWhiteSpace(domain)) return;
        try
        {
            var hostEntry = Dns.GetHostEntry(domain);
            foreach (var ip in hostEntry.AddressList)
                AddIpToSet(set, ip);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    private void UpdateKillSwitch()
    {
        // The when clauses send a mode whose condition is false to the default branch. For
        // example, WhenVpnDisconnected with the VPN connected allows traffic, while
        // AutomaticallyWhenNetworkChanges denies only when the connection is broken or the network
        // is unavailable.
        switch (_killSwitchMode)
        {
            case KillSwitchMode.AutomaticallyWhenNetworkChanges when ServiceLocator.VpnService.IsConnectionBroken ||
                                                                     _networkStatus == NetworkStatus.Unavailable:
            case KillSwitchMode.WhenVpnDisconnected when ServiceLocator.VpnService.CurrentState != VpnState.Connected:
                // Runs off the caller's thread and is not awaited; the static Lock serializes the
                // work.
                _ = Task.Run(DenyInternet);
                break;
            case KillSwitchMode.Off:
            default:
                _ = Task.Run(AllowInternet);
                break;
        }
    }
    
    private void OnVpnStateChanged(object recipient, VpnStateChangedMessage message)
    {
        UpdateKillSwitch();
    }

    private void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
    {
        // Stored even when the update is deferred, so the later UpdateKillSwitch sees it.
        _networkStatus = message.NetworkStatus;
        // With no servers yet, the update waits for OnServersLoaded, since a firewall built now
        // would lack server addresses.
        if (ServiceLocator.ServersService.ServersSource.Any())
            UpdateKillSwitch();
        else
            _needUpdateWhenServersIsLoaded = true;
    }
    
    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // Only the KillSwitch key with a byte value changes the mode; other value types are
        // ignored.
        if (message.Key.Equals("KillSwitch") && message.Value is byte mode)
        {
            _killSwitchMode = (KillSwitchMode) mode;
            UpdateKillSwitch();
        }
    }
    
    private void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        // A null or empty server list is ignored and leaves any deferred update pending.
        if (message.Servers?.Any() == true)
        {
            // While active, a rebuild runs when an update was deferred or the list is still
            // arriving in parts. When inactive, a deferred update runs once through
            // UpdateKillSwitch, and the flag is cleared either way.
            if (IsActive && (_needUpdateWhenServersIsLoaded || !message.IsFullyLoaded))
                RebuildFirewallAllowedNetworks();
            else if (_needUpdateWhenServersIsLoaded)
                UpdateKillSwitch();
            _needUpdateWhenServersIsLoaded = false;
        }
    }
}
