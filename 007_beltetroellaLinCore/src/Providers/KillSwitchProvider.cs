/*
 * Keeps a Windows Filtering Platform (WFP) firewall session in step with the VPN state, the kill
 * switch mode and a few settings. Settings, VPN-state and network messages each start a rebuild. A
 * rebuild first refreshes the cached OpenVPN proxy host addresses. Then, under a one-slot
 * semaphore, it snapshots the current state into a FirewallPolicy, plans an ordered rule list and
 * compares the plan's description with the one last applied. When they differ, it builds a new WFP
 * session in a single transaction and swaps it in before closing the old one, so a failed build
 * leaves the previous filters in force. Background tasks retry a missing tunnel adapter and finish
 * slow proxy lookups, and process exit tears the session down.
 */
using beltetro.ellaLin.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using H.Firewall;
using H.Wfp;
using H.Wfp.Interop;
using VpnState = VpnManager.Abstracts.Entities.VpnState;
using WindowsFirewallSessionExtensions = H.Firewall.SessionExtensions;

namespace beltetro.ellaLin.Core.Providers;

public class KillSwitchProvider
{
    /// <summary>
    /// Each planned rule gets the filter weight of its position plus one, stored as a byte.
    /// PlanFirewallRules yields at most eight rules: three base rules, BlockDns, Loopback and three
    /// permits. ApplyPolicy throws instead of building when a plan is longer than this.
    /// </summary>
    internal const int MaxFilterWeight = 15;

    /// <summary>
    /// Describe returns this for an empty plan, and it is also the starting applied description. As
    /// a result, a first rebuild that needs no filters matches it and changes nothing.
    /// </summary>
    private const string NoPolicyDescription = "none";
    /// <summary>
    /// Display name given to every filter added through WfpMethods.
    /// </summary>
    private const string FilterName = "beltetro.name VPN kill switch";
    /// <summary>
    /// DHCP server ports (UDP 67 for DHCPv4, 547 for DHCPv6) and IP protocol number 58 for ICMPv6,
    /// used by the DhcpAndNeighborDiscovery rule.
    /// </summary>
    private const ushort DhcpV4ServerPort = 67;
    private const ushort DhcpV6ServerPort = 547;
    private const byte IcmpV6Protocol = 58;
    /// <summary>
    /// Number of times GetXrayEndpointAddresses rereads the XRay configs when their enumeration
    /// throws InvalidOperationException.
    /// </summary>
    private const int XrayConfigReadAttempts = 3;

    /// <summary>
    /// Serialises BuildPolicy and ApplyPolicy across concurrent rebuilds, and lets OnProcessExit
    /// wait for a rebuild in progress before it tears the session down.
    /// </summary>
    private readonly SemaphoreSlim _firewallLock = new(1, 1);
    /// <summary>
    /// Guards the proxy host cache fields and _proxyHostLateResolves. These are touched from
    /// rebuilds and from background late lookups.
    /// </summary>
    private readonly object _proxyHostLock = new();

    /// <summary>
    /// The WFP session currently in force, or null when no filters are installed. It is replaced
    /// only under _firewallLock, or during shutdown.
    /// </summary>
    private HFirewall? _firewall;
    /// <summary>
    /// Description of the plan last applied. ApplyPolicy returns early when a new plan describes
    /// the same, so repeated rebuilds with unchanged state do not recreate the session.
    /// </summary>
    private string _appliedPolicy = NoPolicyDescription;
    /// <summary>
    /// These flags are volatile because message handlers write them and background rebuilds and
    /// retry loops read them without taking a lock.
    /// </summary>
    private volatile KillSwitchMode _killSwitchMode;
    private volatile bool _isShuttingDown;
    /// <summary>
    /// Starts true, so IPv6 is blocked during sessions until SetIpv6Blocked(false) is called.
    /// </summary>
    private volatile bool _ipv6Denied = true;
    /// <summary>
    /// Set by ApplyPolicy when a connected session needs a tunnel adapter and none was resolved.
    /// RetryTunnelInterfaceAsync polls it to decide whether to keep retrying.
    /// </summary>
    private volatile bool _isTunnelInterfaceMissing;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange, so at most one tunnel retry loop runs at a
    /// time.
    /// </summary>
    private int _isTunnelInterfaceRetryRunning;

    /// <summary>
    /// Proxy host cache: the host the addresses belong to, its IPv4 addresses (possibly empty after
    /// a failed lookup), and when the entry stops being fresh.
    /// </summary>
    private string? _proxyHost;
    private IReadOnlyList<IPAddress> _proxyHostAddresses = Array.Empty<IPAddress>();
    private DateTimeOffset _proxyHostExpiresAt;
    /// <summary>
    /// Hosts with a background lookup in flight, compared ignoring case, so a host is never
    /// resolved late twice at once.
    /// </summary>
    private readonly HashSet<string> _proxyHostLateResolves = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Environment.TickCount64 of the last failure notification. -1 means none has been shown yet.
    /// </summary>
    private long _lastFailureNotificationTicks = -1;

    /// <summary>
    /// Maps an adapter GUID to its LUID. Callers treat a return of 0 as success and any other value
    /// as "adapter not present".
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int ConvertInterfaceGuidToLuid(ref Guid interfaceGuid, out ulong interfaceLuid);

    /// <summary>
    /// Maps an adapter alias (its friendly name) to its LUID. Callers treat a return of 0 as
    /// success.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ConvertInterfaceAliasToLuid(string interfaceAlias, out ulong interfaceLuid);

    /// <summary>
    /// GUID looked up in GetTunnelLuids for every candidate protocol that
    /// UsesPersistentTunnelAdapter accepts.
    /// </summary>
    private static readonly Guid PersistentTunnelAdapterGuid = new("9020088D-FCE6-4284-87A6-0A88E1399677");
    /// <summary>
    /// Lookup budget inside a rebuild. A lookup that runs past it continues in the background
    /// through ScheduleLateProxyHostResolve.
    /// </summary>
    private static readonly TimeSpan ProxyHostResolveTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// A successful lookup stays fresh for five minutes. An empty or failed lookup is cached for 30
    /// seconds, so rebuilds in that window do not repeat it.
    /// </summary>
    private static readonly TimeSpan ProxyHostCacheLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ProxyHostFailureCacheLifetime = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long OnProcessExit waits for a running rebuild before tearing down without the lock.
    /// </summary>
    private static readonly TimeSpan ShutdownLockTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FailureNotificationInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// After a Disconnecting message, rebuilds run 0.5 s and then a further 2 s later, that is at
    /// 0.5 s and 2.5 s in total.
    /// </summary>
    private static readonly TimeSpan[] ConnectTargetRecheckDelays =
    [
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(2)
    ];
    /// <summary>
    /// Waits of 1, 2, 3 and 4 s, so the retries fall at 1, 3, 6 and 10 s. The 10 s figure is the
    /// one in the final error log.
    /// </summary>
    private static readonly TimeSpan[] TunnelInterfaceRetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(4)
    ];

    /// <summary>
    /// True only while the applied plan includes kill switch filtering. A plan that only blocks
    /// IPv6 or outside DNS still installs filters but leaves this false.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Must run before any rebuild can be driven by messages. It registers the three message
    /// handlers and the exit hook, and reads the stored mode byte (0 when the setting is absent).
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<VpnStateChangedMessage>(this, OnVpnStateChanged);
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
        AppHttpClientFactory.EnsureSubscribed();
        // Removes the filters on exit so the session does not outlive the process.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        _killSwitchMode = (KillSwitchMode)SettingsProvider.Instance.GetSetting("KillSwitch", (byte)0);
    }

    /// <summary>
    /// Fire-and-forget. Failures are logged and reported inside RunFirewallOperationAsync, so the
    /// discarded task carries no exception.
    /// </summary>
    public void Refresh()
    {
        _ = RefreshAsync();
    }

    public Task RefreshAsync()
    {
        return RunFirewallOperationAsync("refresh");
    }

    public void SetIpv6Blocked(bool blocked)
    {
        // Repeating the current value starts no rebuild.
        if (_ipv6Denied == blocked)
        {
            return;
        }

        _ipv6Denied = blocked;
        _ = RunFirewallOperationAsync(blocked ? "IPv6 block turned on" : "IPv6 block turned off");
    }

    /// <summary>
    /// Decides whether the mode wants the kill switch at all. For example, OnlyWhenProtocolFails
    /// with the state Connecting, the link healthy and no server change returns false. The same
    /// call with isChangingServer true returns true. AlwaysOn returns true in every state, and any
    /// other mode returns false.
    /// </summary>
    internal static bool IsKillSwitchRequired(KillSwitchMode mode, VpnState state, bool isConnectionBroken, bool isChangingServer)
    {
        return mode switch
        {
            KillSwitchMode.OnlyWhenProtocolFails =>
                state == VpnState.Connected
                || state == VpnState.Disconnecting
                || isConnectionBroken
                || isChangingServer,
            KillSwitchMode.AlwaysOn => true,
            _ => false,
        };
    }

    internal static bool IsKillSwitchBlocking(bool killSwitchRequired, VpnState state)
    {
        return IsKillSwitchBlocking(killSwitchRequired, state, false);
    }

    /// <summary>
    /// Filtering needs the kill switch and a tunnel that is not up. With AlwaysOn and a healthy
    /// Connected tunnel this is false, so traffic is not filtered. If the same tunnel is reported
    /// broken, it becomes true.
    /// </summary>
    internal static bool IsKillSwitchBlocking(bool killSwitchRequired, VpnState state, bool isConnectionBroken)
    {
        return killSwitchRequired && (state != VpnState.Connected || isConnectionBroken);
    }

    /// <summary>
    /// BuildPolicy passes "broken or changing server" as isConnectionBroken. As a result, IPv6 is
    /// blocked from the first non-Disconnected state, and also while a server switch runs from
    /// Disconnected.
    /// </summary>
    internal static bool IsIpv6BlockRequired(bool ipv6Denied, VpnState state, bool isConnectionBroken)
    {
        return ipv6Denied && (state != VpnState.Disconnected || isConnectionBroken);
    }

    /// <summary>
    /// Outside DNS is blocked only while connected, broken or switching. Connecting alone does not
    /// qualify.
    /// </summary>
    internal static bool IsOutsideDnsBlockRequired(VpnState state, bool isConnectionBroken, bool isChangingServer)
    {
        return state == VpnState.Connected || isConnectionBroken || isChangingServer;
    }

    /// <summary>
    /// True while a session is in progress: the VPN is not Disconnected, the
    /// link is broken, or a server or protocol switch is running.
    /// </summary>
    internal static bool IsSessionInProgress(VpnState state, bool isConnectionBroken, bool isChangingServer)
    {
        return state != VpnState.Disconnected || isConnectionBroken || isChangingServer;
    }

    /// <summary>
    /// Order matters because AddFilters turns each rule's index into its weight, so BlockAll at
    /// weight 1 sits under every rule planned after it. Example: kill switch filtering with the LAN
    /// allowed, no DNS block and all three permit inputs present gives [BlockAll,
    /// DhcpAndNeighborDiscovery, LocalNetwork, Loopback, Application, VpnEndpoints,
    /// TunnelInterface].
    /// </summary>
    internal static IReadOnlyList<FirewallRule> PlanFirewallRules(
        bool killSwitchFiltering,
        bool blockIpv6,
        bool blockOutsideDns,
        bool allowLocalNetwork,
        bool hasApplication,
        bool hasEndpoints,
        bool hasTunnelInterface)
    {
        var rules = new List<FirewallRule>();
        // No blocking of any kind means an empty plan, which ApplyPolicy handles by releasing the
        // session.
        if (!killSwitchFiltering && !blockIpv6 && !blockOutsideDns)
        {
            return rules;
        }

        // When only IPv6 is blocked, AllIpv4 re-permits the whole IPv4 space above BlockAll, so
        // effectively only IPv6 is cut. Example: the flags false, true, false give [BlockAll,
        // DhcpAndNeighborDiscovery, AllIpv4, Loopback].
        if (killSwitchFiltering || blockIpv6)
        {
            rules.Add(FirewallRule.BlockAll);
            rules.Add(FirewallRule.DhcpAndNeighborDiscovery);
            if (killSwitchFiltering)
            {
                if (allowLocalNetwork)
                {
                    rules.Add(FirewallRule.LocalNetwork);
                }
            }
            else
            {
                rules.Add(FirewallRule.AllIpv4);
            }
        }

        if (blockOutsideDns)
        {
            rules.Add(FirewallRule.BlockDns);
        }

        // Loopback is permitted in every non-empty plan.
        rules.Add(FirewallRule.Loopback);

        // Permits for the app, the endpoints and the tunnel only apply when traffic or DNS is
        // filtered. With DNS blocking alone the plan starts [BlockDns, Loopback] followed by
        // whichever permits have inputs.
        if (killSwitchFiltering || blockOutsideDns)
        {
            if (hasApplication)
            {
                rules.Add(FirewallRule.Application);
            }

            if (hasEndpoints)
            {
                rules.Add(FirewallRule.VpnEndpoints);
            }

            if (hasTunnelInterface)
            {
                rules.Add(FirewallRule.TunnelInterface);
            }
        }

        return rules;
    }

    /// <summary>
    /// Esattamente i nomi degli adapter che un protocollo crea sul sistema.
    /// </summary>
    internal static IReadOnlyList<string> GetTunnelAdapterAliases(VpnProtocol protocol, string? xrayTunName)
    {
        // For XRay, an empty name or the default name gives the single default alias. A custom
        // name gives the custom alias first, then the default. Auto and any other protocol give no
        // alias.
        return protocol switch
        {
            VpnProtocol.OpenVpnUdp or VpnProtocol.OpenVpnTcp => new[] { "beltetro.name VPN" },
            VpnProtocol.WireGuard or VpnProtocol.AmneziaWg or VpnProtocol.L2TP or VpnProtocol.PPTP => new[] { "beltetro.ellaLin" },
            VpnProtocol.XRay => string.IsNullOrWhiteSpace(xrayTunName) || string.Equals(xrayTunName, "beltetroVPN", StringComparison.OrdinalIgnoreCase)
                ? new[] { "beltetroVPN" }
                : new[] { xrayTunName!, "beltetroVPN" },
            _ => Array.Empty<string>()
        };
    }

    internal static bool UsesPersistentTunnelAdapter(VpnProtocol protocol)
    {
        // Only XRay uses the fixed-GUID adapter looked up in GetTunnelLuids.
        return protocol == VpnProtocol.XRay;
    }

    /// <summary>
    /// Only IPv4 addresses are collected.
    /// </summary>
    internal static List<IPAddress> CollectServiceEndpoints(Server? server, IEnumerable<VpnProtocol> protocols)
    {
        var addresses = new List<IPAddress>();
        var services = server?.Services;
        if (services is null)
        {
            return addresses;
        }

        foreach (var protocol in protocols)
        {
            var names = protocol switch
            {
                VpnProtocol.OpenVpnUdp or VpnProtocol.WireGuard or VpnProtocol.OpenVpnTcp or VpnProtocol.AmneziaWg =>
                    new[] { protocol.ToString() },
                VpnProtocol.L2TP or VpnProtocol.PPTP =>
                    new[] { protocol.ToString(), "ipsec" },
                _ => Array.Empty<string>()
            };

            foreach (var name in names)
            {
                // A missing key and a null entry are both skipped silently.
                if (!services.TryGetValue(name, out var service) || service is null)
                {
                    continue;
                }

                AddIpv4Address(addresses, service.Ip);
                if (protocol == VpnProtocol.OpenVpnTcp)
                {
                    AddIpv4Address(addresses, service.WssObfuscation?.Address);
                }
            }
        }

        return addresses;
    }

    /// <summary>
    /// IPv4 addresses written as numbers under settings.vnext[].address. Hostnames
    /// are skipped.
    /// </summary>
    internal static List<IPAddress> ReadXrayEndpointAddresses(XrayConfig? config)
    {
        // A null config, or one with no outbounds, gives an empty list. Outbounds, settings, vnext
        // entries or addresses of any other JSON shape are skipped without error.
        var addresses = new List<IPAddress>();
        var outbounds = config?.Outbounds;
        if (outbounds is null || outbounds.Count <= 0)
        {
            return addresses;
        }

        foreach (var outbound in outbounds)
        {
            if (outbound.ValueKind != JsonValueKind.Object ||
                !outbound.TryGetProperty("settings", out var settings) ||
                settings.ValueKind != JsonValueKind.Object ||
                !settings.TryGetProperty("vnext", out var vnext) ||
                vnext.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var entry in vnext.EnumerateArray())
            {
                if (entry.ValueKind == JsonValueKind.Object &&
                    entry.TryGetProperty("address", out var address) &&
                    address.ValueKind == JsonValueKind.String)
                {
                    AddIpv4Address(addresses, address.GetString());
                }
            }
        }

        return addresses;
    }

    /// <summary>
    /// Every rebuild goes through here so that fire-and-forget callers never leave an unobserved
    /// exception. Each failure is logged, but the user notification is throttled to one per 30 s.
    /// Example: failures at 0 s, 10 s and 31 s notify at 0 s and 31 s only.
    /// </summary>
    private async Task RunFirewallOperationAsync(string reason)
    {
        try
        {
            await RebuildFirewallAsync(reason).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger?.LogError($"Kill Switch: could not apply the firewall policy ({reason}): {ex}");
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastFailureNotificationTicks);
            if (last < 0 || now - last >= FailureNotificationInterval.TotalMilliseconds)
            {
                Interlocked.Exchange(ref _lastFailureNotificationTicks, now);
                WeakReferenceMessenger.Default.Send(new ShowNotificationMessage(
                    "Kill Switch operation failed. Your internet traffic may not be protected.",
                    NotificationType.Error));
            }
        }
    }

    private async Task RebuildFirewallAsync(string reason)
    {
        // Runs before taking the lock, so a lookup that can take up to 3 s does not hold up other
        // rebuilds. BuildPolicy later reads its result from the cache.
        await RefreshProxyHostAddressesAsync().ConfigureAwait(false);

        await _firewallLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Once OnProcessExit has started, a rebuild that gets the lock returns without
            // recreating the session.
            if (_isShuttingDown)
            {
                return;
            }

            var policy = BuildPolicy();
            ApplyPolicy(policy, reason);
        }
        finally
        {
            _firewallLock.Release();
        }
    }

    /// <summary>
    /// Reads the VPN service state once into locals, so all the predicates see one consistent
    /// snapshot. An auto-protocol connect in progress counts as changing server.
    /// </summary>
    private FirewallPolicy BuildPolicy()
    {
        var vpn = ServiceLocator.VpnService;
        var state = vpn.CurrentState;
        var isConnectionBroken = vpn.IsConnectionBroken;
        var isChangingServer = vpn.IsChangingServer || ServiceLocator.AutoProtocolConnectService.IsAutoConnecting;
        var killSwitchRequired = IsKillSwitchRequired(_killSwitchMode, state, isConnectionBroken, isChangingServer);
        var killSwitchFiltering = IsKillSwitchBlocking(killSwitchRequired, state, isConnectionBroken);
        var blockIpv6 = IsIpv6BlockRequired(_ipv6Denied, state, isConnectionBroken || isChangingServer);
        var blockOutsideDns = IsOutsideDnsBlockRequired(state, isConnectionBroken, isChangingServer);

        // Returns FirewallPolicy.None, whose description is "none", when nothing has to be
        // blocked.
        if (!killSwitchFiltering && !blockIpv6 && !blockOutsideDns)
        {
            return FirewallPolicy.None;
        }

        var allowLocalNetwork = false;
        IReadOnlyList<string> applicationPaths = Array.Empty<string>();
        IReadOnlyList<IPAddress> endpoints = Array.Empty<IPAddress>();
        IReadOnlyList<ulong> tunnelLuids = Array.Empty<ulong>();
        var tunnelReport = string.Empty;

        if (killSwitchFiltering || blockOutsideDns)
        {
            // The LAN permit needs kill switch filtering. Its setting defaults to true when
            // absent.
            allowLocalNetwork = killSwitchFiltering && SettingsProvider.Instance.GetSetting("LocalNetworkEnabled", true);
            applicationPaths = GetApplicationPaths();

            // Endpoints and tunnel LUIDs are gathered only during a session. Example: AlwaysOn
            // while Disconnected, not broken and not switching gives [BlockAll,
            // DhcpAndNeighborDiscovery, LocalNetwork, Loopback, Application] when the LAN setting
            // is on and an app path exists.
            if (IsSessionInProgress(state, isConnectionBroken, isChangingServer))
            {
                var protocols = GetCandidateProtocols(vpn);
                endpoints = GetEndpointAddresses(vpn, protocols);
                tunnelLuids = GetTunnelLuids(protocols, out tunnelReport);
            }
        }

        var rules = PlanFirewallRules(
            killSwitchFiltering,
            blockIpv6,
            blockOutsideDns,
            allowLocalNetwork,
            applicationPaths.Count > 0,
            endpoints.Count > 0,
            tunnelLuids.Count > 0);

        // A connected session that filters traffic or DNS must have a tunnel adapter. This flag
        // becomes RequiresTunnelInterface, which ApplyPolicy checks.
        var checkState = (killSwitchFiltering || blockOutsideDns) && state == VpnState.Connected;
        return new FirewallPolicy(
            killSwitchFiltering,
            blockIpv6,
            checkState,
            applicationPaths,
            endpoints,
            tunnelLuids,
            tunnelReport,
            rules);
    }

    private void ApplyPolicy(FirewallPolicy policy, string reason)
    {
        // This check runs before the description comparison, so a missing adapter still schedules
        // a retry when the plan is unchanged.
        _isTunnelInterfaceMissing = policy.RequiresTunnelInterface && policy.TunnelLuids.Count == 0;
        if (_isTunnelInterfaceMissing)
        {
            ServiceLocator.Logger?.LogError(
                "Kill Switch: the tunnel adapter of the CONNECTED session was not found (" +
                policy.TunnelReport +
                "); retrying.");
            ScheduleTunnelInterfaceRetry();
        }

        var description = policy.Describe();
        // The description covers the rules, both flags, the app paths, the sorted endpoints and
        // the tunnel report. Any change in these forces a new session, and anything else keeps the
        // current one.
        if (description == _appliedPolicy)
        {
            return;
        }

        // Empty plan: the fields are cleared first, then the old session is closed.
        if (policy.Rules.Count == 0)
        {
            var previous = _firewall;
            _firewall = null;
            _appliedPolicy = description;
            IsActive = false;
            AppDnsResolver.SetFirewallState(false, false);
            CloseFirewall(previous);
            ServiceLocator.Logger?.LogInformation($"Kill Switch: firewall released ({reason}).");
            return;
        }

        // Throwing here leaves _firewall and _appliedPolicy untouched. RunFirewallOperationAsync
        // logs the error and notifies the user.
        if (policy.Rules.Count > MaxFilterWeight)
        {
            throw new InvalidOperationException(
                $"Kill Switch: the plan needs {policy.Rules.Count} filter weights but WFP allows {MaxFilterWeight}; " +
                $"the previous policy stays in force. Plan: {description}");
        }

        HFirewall replacement;
        try
        {
            // A build failure is wrapped with the policy still in force. The previous session is
            // not touched.
            replacement = BuildFirewall(policy);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Kill Switch: building the WFP session failed; the previous policy (" + _appliedPolicy + ") stays in force. Plan: " + description,
                ex);
        }

        // The new session is installed before the old one is closed, so there is no moment without
        // filters. The applied description and the DNS resolver's state change along with it.
        var previousFirewall = _firewall;
        _firewall = replacement;
        _appliedPolicy = description;
        IsActive = policy.KillSwitchFiltering;
        AppDnsResolver.SetFirewallState(policy.KillSwitchFiltering, policy.BlockIpv6);
        CloseFirewall(previousFirewall);

        ServiceLocator.Logger?.LogInformation($"Kill Switch: firewall applied ({reason}): {description}");
    }

    private void ScheduleTunnelInterfaceRetry()
    {
        // Only the caller that flips the flag from 0 to 1 starts the loop. Later calls while it
        // runs return at once.
        if (Interlocked.Exchange(ref _isTunnelInterfaceRetryRunning, 1) == 1)
        {
            return;
        }

        _ = Task.Run(RetryTunnelInterfaceAsync);
    }

    /// <summary>
    /// Each attempt rebuilds through RunFirewallOperationAsync. That rebuild reruns ApplyPolicy,
    /// which updates _isTunnelInterfaceMissing and cannot start a second loop while the flag is
    /// set. The loop stops early on shutdown or once the adapter is found.
    /// </summary>
    private async Task RetryTunnelInterfaceAsync()
    {
        try
        {
            for (var attempt = 0; attempt < TunnelInterfaceRetryDelays.Length; attempt++)
            {
                await Task.Delay(TunnelInterfaceRetryDelays[attempt]).ConfigureAwait(false);
                if (_isShuttingDown || !_isTunnelInterfaceMissing)
                {
                    return;
                }

                await RunFirewallOperationAsync($"tunnel adapter retry {attempt + 1}/{TunnelInterfaceRetryDelays.Length}")
                    .ConfigureAwait(false);

                if (!_isTunnelInterfaceMissing)
                {
                    ServiceLocator.Logger?.LogInformation($"Kill Switch: tunnel adapter permitted on retry {attempt + 1}.");
                    return;
                }
            }

            if (_isTunnelInterfaceMissing)
            {
                ServiceLocator.Logger?.LogError(
                    "Kill Switch: the tunnel adapter was still not found after 10 s; tunnel traffic stays blocked until the next state change or recovery.");
            }
        }
        finally
        {
            // Cleared in finally, so a later missing adapter can start a new loop even if this one
            // threw.
            Interlocked.Exchange(ref _isTunnelInterfaceRetryRunning, 0);
        }
    }

    /// <summary>
    /// Opens a fresh session and adds every filter in one transaction. If any step throws, the
    /// half-built session is closed before rethrowing, so nothing leaks.
    /// </summary>
    private static HFirewall BuildFirewall(FirewallPolicy policy)
    {
        var firewall = new HFirewall();
        try
        {
            firewall.Start();
            firewall.RunTransaction(handle =>
            {
                AddFilters(handle, policy);
            });
            return firewall;
        }
        catch
        {
            CloseFirewall(firewall);
            throw;
        }
    }

    /// <summary>
    /// Registers the display data and key shared by all filters. When IPv6 is blocked, the app and
    /// tunnel permits go on IPv4 layers only, so they cannot reopen IPv6.
    /// </summary>
    private static void AddFilters(SafeHandle handle, FirewallPolicy policy)
    {
        var (DisplayDataKey, Key) = WindowsFirewallSessionExtensions.RegisterKeys(handle);
        var v4Layers = Layers.V4.Values.ToList();
        var v6Layers = Layers.V6.Values.ToList();
        var ipLayers = policy.BlockIpv6 ? v4Layers : v4Layers.Concat(v6Layers).ToList();
        for (var i = 0; i < policy.Rules.Count; i++)
        {
            // The first rule gets weight 1. Example: [BlockAll, DhcpAndNeighborDiscovery,
            // LocalNetwork, Loopback, Application] get weights 1 to 5.
            var weight = (byte)(i + 1);
            switch (policy.Rules[i])
            {
                case FirewallRule.BlockAll:
                    WindowsFirewallSessionExtensions.BlockAll(handle, DisplayDataKey, Key, weight);
                    break;
                case FirewallRule.BlockDns:
                    // DNS is blocked on both the IPv4 and IPv6 layers whatever the IPv6 flag is.
                    foreach (var layerKey in v4Layers.Concat(v6Layers))
                    {
                        WfpMethods.BlockDns(handle, DisplayDataKey, Key, layerKey, weight, FilterName, "Block DNS outside the VPN tunnel");
                    }
                    break;
                case FirewallRule.Loopback:
                    WindowsFirewallSessionExtensions.PermitLoopback(handle, DisplayDataKey, Key, weight);
                    break;
                case FirewallRule.DhcpAndNeighborDiscovery:
                    // DHCPv4 goes on IPv4 layers. The IPv6 layers get the DHCPv6 server port and
                    // ICMPv6 by protocol number.
                    foreach (var layerKey in v4Layers)
                    {
                        WfpMethods.PermitUdpPortV4(handle, DisplayDataKey, Key, layerKey, weight, DhcpV4ServerPort, FilterName, "Permit DHCPv4");
                    }
                    foreach (var layerKey in v6Layers)
                    {
                        WfpMethods.PermitUdpPortV4(handle, DisplayDataKey, Key, layerKey, weight, DhcpV6ServerPort, FilterName, "Permit DHCPv6");
                        WfpMethods.PermitProtocolV4(handle, DisplayDataKey, Key, layerKey, weight, IcmpV6Protocol, FilterName, "Permit ICMPv6 neighbor discovery");
                    }
                    break;
                case FirewallRule.LocalNetwork:
                    WindowsFirewallSessionExtensions.PermitLan(handle, DisplayDataKey, Key, weight);
                    break;
                case FirewallRule.Application:
                    foreach (var path in policy.ApplicationPaths)
                    {
                        // Each app identifier is disposed once its filters on all chosen layers
                        // are added.
                        using var appId = WindowsFirewallSessionExtensions.GetAppId(path);
                        foreach (var layerKey in ipLayers)
                        {
                            WfpMethods.AddAppId(
                                handle,
                                ActionType.Permit,
                                DisplayDataKey,
                                Key,
                                layerKey,
                                appId,
                                weight,
                                FilterName,
                                "Permit the app");
                        }
                    }
                    break;
                case FirewallRule.VpnEndpoints:
                    // The planner adds VpnEndpoints only with a non-empty list. An empty list
                    // reaching this point throws, which aborts the transaction.
                    EnsureNotEmpty(policy.Endpoints.Count, "VPN endpoints");
                    // Endpoints are collected as IPv4 only, so only IPv4 layers get them.
                    foreach (var layerKey in v4Layers)
                    {
                        WfpMethods.AddAddressV4(
                            handle,
                            ActionType.Permit,
                            DisplayDataKey,
                            Key,
                            layerKey,
                            weight,
                            policy.Endpoints,
                            FilterName,
                            "Permit the VPN server endpoints");
                    }
                    break;
                case FirewallRule.TunnelInterface:
                    // Each tunnel LUID is permitted on every chosen layer. For example, two LUIDs
                    // on four layers give eight filters at one weight.
                    foreach (var luid in policy.TunnelLuids)
                    {
                        foreach (var layerKey in ipLayers)
                        {
                            WfpMethods.PermitNetworkInterface(
                                handle,
                                DisplayDataKey,
                                Key,
                                layerKey,
                                weight,
                                luid,
                                FilterName,
                                "Permit the VPN tunnel interface");
                        }
                    }
                    break;
                case FirewallRule.AllIpv4:
                    // Permits the whole IPv4 range on each IPv4 layer. It is only planned when
                    // IPv6 is blocked without kill switch filtering.
                    foreach (var layerKey in v4Layers)
                    {
                        WfpMethods.AddSubNetworkV4(
                            handle,
                            ActionType.Permit,
                            DisplayDataKey,
                            Key,
                            layerKey,
                            weight,
                            IPAddress.Any,
                            IPAddress.Any,
                            false,
                            FilterName,
                            "Permit all IPv4 (IPv6 block)");
                    }
                    break;
                default:
                    // Throwing aborts the transaction. BuildFirewall then closes the session.
                    throw new InvalidOperationException($"Unknown firewall rule {policy.Rules[i]}.");
            }
        }
    }

    private static void EnsureNotEmpty(int count, string what)
    {
        // Zero is the only count refused.
        if (count == 0)
        {
            throw new InvalidOperationException($"Kill Switch: refusing to add a filter with no {what}.");
        }
    }

    private static void CloseFirewall(HFirewall? firewall)
    {
        // Null is allowed, so callers can pass whatever _firewall held.
        if (firewall is null)
        {
            return;
        }

        firewall.WfpSession.Close();
        firewall.Dispose();
    }

    /// <summary>
    /// Returns at most two protocols, the current one first, with Auto left out and no duplicates.
    /// Example: connected on WireGuard with XRay selected gives [WireGuard, XRay].
    /// </summary>
    private static IReadOnlyList<VpnProtocol> GetCandidateProtocols(IVpnService vpn)
    {
        var protocols = new List<VpnProtocol>();

        // Both sides are candidates even when only one is active, so switching a
        // protocol while connected keeps the tunnel permitted before and after.
        if (vpn.CurrentProtocol is { } current && current != VpnProtocol.Auto)
        {
            protocols.Add(current);
        }

        var selected = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)0);
        if (selected != VpnProtocol.Auto && !protocols.Contains(selected))
        {
            protocols.Add(selected);
        }

        return protocols;
    }

    /// <summary>
    /// Endpoints come from the connected server and the selected server, so
    /// switching a server or a protocol keeps every configured endpoint permitted.
    /// </summary>
    private IReadOnlyList<IPAddress> GetEndpointAddresses(IVpnService vpn, IReadOnlyList<VpnProtocol> protocols)
    {
        // The connected and selected servers are combined, with a duplicate skipped when Contains
        // finds it equal.
        var servers = new List<Server>();
        if (vpn.CurrentServer is { } connected)
        {
            servers.Add(connected);
        }

        var selected = ServiceLocator.ServersService.CurrentServer;
        if (selected is not null && !servers.Contains(selected))
        {
            servers.Add(selected);
        }

        var addresses = new List<IPAddress>();
        foreach (var server in servers)
        {
            foreach (var address in CollectServiceEndpoints(server, protocols))
            {
                AddUnique(addresses, address);
            }
        }

        if (protocols.Contains(VpnProtocol.XRay))
        {
            // XRay configs are matched by server Id. Servers without an Id contribute none.
            foreach (var address in GetXrayEndpointAddresses(servers.Where(server => server.Id.HasValue).Select(server => server.Id!.Value).ToList()))
            {
                AddUnique(addresses, address);
            }
        }

        // The OpenVPN process connects to the proxy itself, not through the app.
        if (protocols.Any(protocol => protocol == VpnProtocol.OpenVpnUdp || protocol == VpnProtocol.OpenVpnTcp))
        {
            foreach (var address in GetOpenVpnProxyAddresses())
            {
                AddUnique(addresses, address);
            }
        }

        return addresses;
    }

    /// <summary>
    /// Reads the endpoints of the stored XRay configs that belong to the given servers.
    /// </summary>
    private static IReadOnlyList<IPAddress> GetXrayEndpointAddresses(IReadOnlyCollection<int> serverIds)
    {
        // The list is cleared at the start of each attempt, so a partial read from a failed
        // attempt never leaks into the result. After three failed attempts it returns an empty
        // list and logs the error.
        var addresses = new List<IPAddress>();
        if (serverIds.Count == 0)
        {
            return addresses;
        }

        for (var attempt = 1; attempt <= XrayConfigReadAttempts; attempt++)
        {
            try
            {
                addresses.Clear();
                foreach (var config in ProviderLocator.XrayProvider.XrayConfigs)
                {
                    if (config is not null && serverIds.Contains(config.ServerId))
                    {
                        foreach (var address in ReadXrayEndpointAddresses(config))
                        {
                            AddUnique(addresses, address);
                        }
                    }
                }

                return addresses;
            }
            catch (InvalidOperationException)
            {
                // The configs changed while they were read; read them again.
                continue;
            }
        }

        ServiceLocator.Logger?.LogError(
            "Kill Switch: XRay configs kept changing while their endpoints were read; no XRay endpoint is permitted.");
        return Array.Empty<IPAddress>();
    }

    private static string? GetOpenVpnProxyHost()
    {
        // A proxy counts only when it is enabled and the trimmed host is not empty.
        if (!SettingsProvider.Instance.GetSetting("ProxyForOVpnEnabled", false))
        {
            return null;
        }

        var host = SettingsProvider.Instance.GetSetting("ProxyHost", string.Empty).Trim();
        return host.Length == 0 ? null : host;
    }

    /// <summary>
    /// The cache is only trusted when it belongs to the configured proxy host;
    /// an IP literal needs no resolution and an unresolved host yields nothing.
    /// </summary>
    private IReadOnlyList<IPAddress> GetOpenVpnProxyAddresses()
    {
        var host = GetOpenVpnProxyHost();
        if (host is null)
        {
            return Array.Empty<IPAddress>();
        }

        // An IPv4 literal is used directly. An IPv6 literal yields nothing, because endpoint
        // filters are IPv4 only.
        if (IPAddress.TryParse(host, out var literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork
                ? new[] { literal }
                : Array.Empty<IPAddress>();
        }

        // Cached addresses are returned only for the same host, compared ignoring case. Expiry is
        // not checked here, because RebuildFirewallAsync refreshes the cache just before.
        lock (_proxyHostLock)
        {
            return string.Equals(_proxyHost, host, StringComparison.OrdinalIgnoreCase)
                ? _proxyHostAddresses
                : Array.Empty<IPAddress>();
        }
    }

    private async Task RefreshProxyHostAddressesAsync()
    {
        // With the Kill Switch off the resolution, which could take seconds, is skipped.
        if (_killSwitchMode == KillSwitchMode.Off)
        {
            return;
        }

        var host = GetOpenVpnProxyHost();
        if (host is null || IPAddress.TryParse(host, out _))
        {
            return;
        }

        lock (_proxyHostLock)
        {
            if (string.Equals(_proxyHost, host, StringComparison.OrdinalIgnoreCase) &&
                DateTimeOffset.UtcNow < _proxyHostExpiresAt)
            {
                return;
            }
        }

        // These defaults are kept when the lookup fails or times out: no addresses, with the 30 s
        // failure lifetime.
        var addresses = (IReadOnlyList<IPAddress>)Array.Empty<IPAddress>();
        var lifetime = ProxyHostFailureCacheLifetime;
        var isStillResolving = false;
        try
        {
            // Caps the lookup at 3 s. Cancellation lands in the OperationCanceledException branch
            // and starts a late lookup.
            using var timeout = new CancellationTokenSource(ProxyHostResolveTimeout);
            var resolved = await AppDnsResolver.ResolveAsync(host, timeout.Token).ConfigureAwait(false);
            // Only IPv4 results are kept. A host with only IPv6 records is treated as a failure.
            addresses = resolved.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (addresses.Count > 0)
            {
                lifetime = ProxyHostCacheLifetime;
                ServiceLocator.Logger?.LogInformation($"Kill Switch: OpenVPN proxy host '{host}' resolved to [{string.Join(", ", addresses)}].");
            }
            else
            {
                ServiceLocator.Logger?.LogError($"Kill Switch: the OpenVPN proxy host '{host}' has no IPv4 address.");
            }
        }
        catch (OperationCanceledException)
        {
            ServiceLocator.Logger?.LogError($"Kill Switch: resolving the OpenVPN proxy host '{host}' is taking longer than {ProxyHostResolveTimeout.TotalSeconds:F0} s.");
            isStillResolving = true;
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger?.LogError($"Kill Switch: could not resolve the OpenVPN proxy host '{host}': {ex.Message}");
        }

        lock (_proxyHostLock)
        {
            var now = DateTimeOffset.UtcNow;
            // Current unexpired addresses for the same host survive a failed lookup. Example:
            // addresses valid for two more minutes and a timed-out lookup leave the cache as it
            // was. With nothing usable cached, the empty result is stored for 30 s.
            var hasCurrentAddresses = string.Equals(_proxyHost, host, StringComparison.OrdinalIgnoreCase) &&
                _proxyHostAddresses.Count > 0 &&
                now < _proxyHostExpiresAt;
            if (addresses.Count > 0 || !hasCurrentAddresses)
            {
                _proxyHost = host;
                _proxyHostAddresses = addresses;
                _proxyHostExpiresAt = now + lifetime;
            }
        }

        if (isStillResolving)
        {
            ScheduleLateProxyHostResolve(host);
        }
    }

    /// <summary>
    /// The resolution is left to finish in the background: when DNS answers
    /// after the 3 s budget its addresses replace the cache and rebuild the
    /// filters, instead of locking the openvpn.exe proxy out of the Kill
    /// Switch until the host changes or the app restarts.
    /// </summary>
    private void ScheduleLateProxyHostResolve(string host)
    {
        lock (_proxyHostLock)
        {
            // Add returns false when a lookup for this host is already running, so no second one
            // starts.
            if (!_proxyHostLateResolves.Add(host))
            {
                return;
            }
        }

        // If the task cannot be started, the host is released so a later timeout can try again.
        try
        {
            _ = Task.Run(() => ResolveProxyHostLateAsync(host));
        }
        catch (Exception ex)
        {
            ReleaseLateProxyHostResolve(host);
            ServiceLocator.Logger?.LogError($"Kill Switch: could not start the late lookup of the OpenVPN proxy host '{host}': {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves with no timeout. The result is stored only if the cache still belongs to this host,
    /// so a host changed in the meantime discards it. The host is released in finally before the
    /// rebuild starts.
    /// </summary>
    private async Task ResolveProxyHostLateAsync(string host)
    {
        var isStored = false;
        try
        {
            var resolved = await AppDnsResolver.ResolveAsync(host, default).ConfigureAwait(false);
            var addresses = resolved.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (addresses.Length == 0)
            {
                ServiceLocator.Logger?.LogError($"Kill Switch: the late lookup of the OpenVPN proxy host '{host}' found no IPv4 address.");
                return;
            }

            lock (_proxyHostLock)
            {
                if (string.Equals(_proxyHost, host, StringComparison.OrdinalIgnoreCase))
                {
                    _proxyHostAddresses = addresses;
                    _proxyHostExpiresAt = DateTimeOffset.UtcNow + ProxyHostCacheLifetime;
                    isStored = true;
                }
            }

            if (isStored)
            {
                ServiceLocator.Logger?.LogInformation($"Kill Switch: OpenVPN proxy host '{host}' resolved late to [{string.Join(", ", addresses)}].");
            }
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger?.LogError($"Kill Switch: the late lookup of the OpenVPN proxy host '{host}' failed: {ex.Message}");
        }
        finally
        {
            ReleaseLateProxyHostResolve(host);
        }

        // Only a stored result triggers a rebuild. Empty or failed lookups change nothing.
        if (isStored)
        {
            await RunFirewallOperationAsync("OpenVPN proxy host resolved").ConfigureAwait(false);
        }
    }

    private void ReleaseLateProxyHostResolve(string host)
    {
        lock (_proxyHostLock)
        {
            _proxyHostLateResolves.Remove(host);
        }
    }

    /// <summary>
    /// Candidates are kept only when the file exists, skipping a duplicate that differs only in
    /// letter case. When the process path equals the combined app path, one entry remains.
    /// </summary>
    private static IReadOnlyList<string> GetApplicationPaths()
    {
        var paths = new List<string>();
        foreach (var candidate in new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Constants.ApplicationExe),
            Environment.ProcessPath,
            // wgsvc.exe runs the WireGuard tunnel, so it is kept allowed with the app.
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wgsvc.exe")
        })
        {
            if (!string.IsNullOrWhiteSpace(candidate) &&
                File.Exists(candidate) &&
                !paths.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            {
                paths.Add(candidate);
            }
        }

        return paths;
    }

    /// <summary>
    /// Resolves the LUIDs of the tunnel adapters of the candidate protocols;
    /// the report lists the outcome of each lookup.
    /// </summary>
    private static IReadOnlyList<ulong> GetTunnelLuids(IReadOnlyList<VpnProtocol> protocols, out string report)
    {
        // The LUID list holds no duplicates. The report records every lookup, found or not.
        var luids = new List<ulong>();
        var resolved = new List<string>();
        var isTapAdapterResolved = false;

        // The TAP adapter of the running OpenVPN instance is looked up by its
        // GUID; its name is only used when that lookup fails.
        if (protocols.Any(IsOpenVpnProtocol))
        {
            if (TryGetTapAdapterGuid(out var interfaceGuid))
            {
                var guid = interfaceGuid;
                var conversion = ConvertInterfaceGuidToLuid(ref guid, out var luid);
                // A TAP adapter that resolves here stops the OpenVPN alias from being looked up
                // below.
                if (conversion == 0)
                {
                    AddUnique(luids, luid);
                    resolved.Add($"tap{{{interfaceGuid}}}=0x{luid:X}");
                    isTapAdapterResolved = true;
                }
                else
                {
                    resolved.Add($"tap{{{interfaceGuid}}}=no-interface");
                }
            }
            else
            {
                resolved.Add("tap=missing");
            }
        }

        // The XRay protocol also uses a persistent adapter with a fixed GUID.
        if (protocols.Any(UsesPersistentTunnelAdapter))
        {
            var persistentGuid = PersistentTunnelAdapterGuid;
            if (ConvertInterfaceGuidToLuid(ref persistentGuid, out var persistentLuid) == 0)
            {
                AddUnique(luids, persistentLuid);
                resolved.Add($"{{{PersistentTunnelAdapterGuid}}}=0x{persistentLuid:X}");
            }
            else
            {
                resolved.Add($"{{{PersistentTunnelAdapterGuid}}}=missing");
            }
        }

        // The XRay adapter name can be custom, so it is read from the XRay provider.
        var xrayTunName = protocols.Contains(VpnProtocol.XRay) ? ProviderLocator.XrayProvider.TunName : null;
        // OpenVPN protocols are excluded from the alias lookup only when the TAP GUID resolved.
        // Otherwise their alias is the fallback. Aliases shared by several protocols are looked up
        // once.
        var aliases = protocols
            .Where(protocol => !isTapAdapterResolved || !IsOpenVpnProtocol(protocol))
            .SelectMany(protocol => GetTunnelAdapterAliases(protocol, xrayTunName))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var alias in aliases)
        {
            if (ConvertInterfaceAliasToLuid(alias, out var luid) == 0)
            {
                AddUnique(luids, luid);
                resolved.Add($"'{alias}'=0x{luid:X}");
            }
            else
            {
                resolved.Add($"'{alias}'=missing");
            }
        }

        // A lookup where OpenVPN finds nothing reads "tap=missing, 'beltetro.name VPN'=missing".
        // The report is part of Describe, so a change in any outcome changes the plan description.
        report = string.Join(", ", resolved);
        return luids;
    }

    private static bool IsOpenVpnProtocol(VpnProtocol protocol)
    {
        return protocol == VpnProtocol.OpenVpnUdp || protocol == VpnProtocol.OpenVpnTcp;
    }

    private static bool TryGetTapAdapterGuid(out Guid interfaceGuid)
    {
        // Any exception from the GUID lookup is logged and treated as "not found", so
        // GetTunnelLuids falls back to the alias.
        try
        {
            return OpenVpnProcessGuard.TryGetTapAdapterGuid("beltetro.name VPN", out interfaceGuid);
        }
        catch (Exception ex)
        {
            ServiceLocator.Logger?.LogError($"Kill Switch: could not look up the TAP adapter GUID: {ex.Message}");
            interfaceGuid = Guid.Empty;
            return false;
        }
    }

    private static void AddIpv4Address(List<IPAddress> addresses, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var text = value.Trim();
        if (text.Count(character => character == '.') == 3 &&
            IPAddress.TryParse(text, out var address) &&
            address.AddressFamily == AddressFamily.InterNetwork &&
            !address.Equals(IPAddress.Any))
        {
            AddUnique(addresses, address);
        }
    }

    private static void AddUnique<T>(List<T> items, T item)
    {
        // A linear Contains, using the item type's equality. IPAddress compares by value.
        if (!items.Contains(item))
        {
            items.Add(item);
        }
    }

    private void OnProcessExit(object? sender, EventArgs e)
    {
        // Set before waiting, so a rebuild that gets the lock afterwards returns without
        // installing filters.
        _isShuttingDown = true;
        var acquired = false;
        try
        {
            // Teardown goes ahead even when the wait times out. The lock is released only if it
            // was acquired.
            acquired = _firewallLock.Wait(ShutdownLockTimeout);
            var firewall = _firewall;
            _firewall = null;
            _appliedPolicy = NoPolicyDescription;
            IsActive = false;
            AppDnsResolver.SetFirewallState(false, false);
            CloseFirewall(firewall);
        }
        catch
        {
            // The process is exiting anyway.
        }
        finally
        {
            if (acquired)
            {
                _firewallLock.Release();
            }
        }
    }

    private void OnVpnStateChanged(object recipient, VpnStateChangedMessage message)
    {
        _ = RunFirewallOperationAsync($"VPN state {message.NewState}");
        // Disconnecting also schedules the delayed rechecks, so the plan is rebuilt again as the
        // service settles on its next target.
        if (message.NewState == VpnState.Disconnecting)
        {
            _ = Task.Run(RecheckConnectTargetAsync);
        }
    }

    /// <summary>
    /// The two rebuilds run one after another. A failure in one is handled inside
    /// RunFirewallOperationAsync and does not stop the next.
    /// </summary>
    private async Task RecheckConnectTargetAsync()
    {
        foreach (var delay in ConnectTargetRecheckDelays)
        {
            await Task.Delay(delay).ConfigureAwait(false);
            await RunFirewallOperationAsync("connect target recheck").ConfigureAwait(false);
        }
    }

    private void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
    {
        // Every availability change triggers a rebuild with the status recorded as the reason.
        _ = RunFirewallOperationAsync($"network {message.NetworkStatus}");
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // A KillSwitch value that is not a byte is ignored. The mode is stored before the rebuild,
        // so BuildPolicy sees it.
        if (message.Key.Equals("KillSwitch"))
        {
            if (message.Value is byte mode)
            {
                _killSwitchMode = (KillSwitchMode)mode;
                _ = RunFirewallOperationAsync($"mode {_killSwitchMode}");
            }
        }
        else if (message.Key is "LocalNetworkEnabled" or
            "ProxyForOVpnEnabled" or
            "ProxyHost" or
            "Protocol")
        {
            // The other keys that shape the plan rebuild on a thread pool thread. Settings with
            // any other key are ignored.
            var reason = $"setting {message.Key}";
            _ = Task.Run(() => RunFirewallOperationAsync(reason));
        }
    }

    /// <summary>
    /// Weights come from the planner's order, not from this declaration order.
    /// </summary>
    internal enum FirewallRule
    {
        BlockAll,
        BlockDns,
        Loopback,
        DhcpAndNeighborDiscovery,
        LocalNetwork,
        Application,
        VpnEndpoints,
        TunnelInterface,
        AllIpv4
    }

    /// <summary>
    /// Immutable snapshot of one plan. RequiresTunnelInterface holds BuildPolicy's check that a
    /// connected session needs a tunnel adapter.
    /// </summary>
    private sealed record FirewallPolicy(
        bool KillSwitchFiltering,
        bool BlockIpv6,
        bool RequiresTunnelInterface,
        IReadOnlyList<string> ApplicationPaths,
        IReadOnlyList<IPAddress> Endpoints,
        IReadOnlyList<ulong> TunnelLuids,
        string TunnelReport,
        IReadOnlyList<FirewallRule> Rules)
    {
        /// <summary>
        /// Its empty rule list makes Describe return NoPolicyDescription.
        /// </summary>
        public static FirewallPolicy None { get; } = new(
            false,
            false,
            false,
            Array.Empty<string>(),
            Array.Empty<IPAddress>(),
            Array.Empty<ulong>(),
            string.Empty,
            Array.Empty<FirewallRule>());

        public string Describe()
        {
            if (Rules.Count == 0)
            {
                return NoPolicyDescription;
            }

            // Rules and app paths appear in plan order. Endpoints are sorted, so the same set
            // described in a different order gives the same text.
            return $"rules=[{string.Join(", ", Rules)}] killSwitch={KillSwitchFiltering} ipv6Block={BlockIpv6} " +
                $"apps=[{string.Join("; ", ApplicationPaths)}] endpoints=[{JoinSorted(Endpoints)}] " +
                $"tunnel=[{TunnelReport}]";
        }

        private static string JoinSorted(IEnumerable<IPAddress> addresses)
        {
            return string.Join(", ", addresses.Select(address => address.ToString()).OrderBy(address => address, StringComparer.Ordinal));
        }
    }
}
