/*
 * Per-application split tunneling built on WinDivert: packets from chosen processes are sent out
 * the physical adapter instead of the VPN. A flow-event handle feeds FlowLoop, which maps each
 * connection's five-tuple to its owning process id in _flowTable. OutboundLoop looks up each
 * outgoing TCP/UDP packet there and, when ShouldBypassVpn agrees, rewrites its source to the
 * physical IP and records the original source in _natTable. InboundLoop undoes this for replies
 * arriving at the physical IP. Three background threads share these concurrent tables, while
 * _syncRoot guards the desired state, path list and exclude mode.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Interop;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public sealed class SplitTunnelAppProvider
{
    /// <summary>
    /// Settings key that holds the application path list as a JSON array of strings.
    /// </summary>
    private const string SettingKey = "SplitTunnelAppPathsJson";
    private const string ExcludeModeSettingKey = "SplitTunnelAppExcludeMode";

    private readonly object _syncRoot = new();
    private readonly beltetro.ellaLin.Models.Interfaces.ILogger _logger = ServiceLocator.Logger;

    /// <summary>
    /// Guarded by _syncRoot; readers take a copy under the lock before using it.
    /// </summary>
    private List<string> _applicationPaths = [];
    private bool _excludeMode = true;
    private bool _desiredState;

    /// <summary>
    /// Each handle is zero when closed; CloseHandle swaps it to zero, and each loop exits when it
    /// reads zero.
    /// </summary>
    private IntPtr _flowHandle;
    private IntPtr _outboundHandle;
    private IntPtr _inboundHandle;

    private Thread? _flowThread;
    private Thread? _outboundThread;
    private Thread? _inboundThread;

    /// <summary>
    /// Volatile so the three packet threads see a stop request without taking a lock.
    /// </summary>
    private volatile bool _stopping;

    /// <summary>
    /// IPv4 address of the physical adapter in the raw form made by IpToRaw, written into rewritten
    /// outbound packets.
    /// </summary>
    private uint _physicalIpRaw;
    private uint _physicalIfIdx;
    private uint _vpnIfIdx;

    /// <summary>
    /// Five-tuple to process id, filled and pruned by FlowLoop and read by OutboundLoop.
    /// </summary>
    private readonly ConcurrentDictionary<FlowKey, uint> _flowTable = new();
    /// <summary>
    /// Key is protocol, remote address, remote port and local port; the value is the source address
    /// the packet had before rewriting.
    /// </summary>
    private readonly ConcurrentDictionary<NatKey, uint> _natTable = new();
    /// <summary>
    /// Replaced as a whole set rather than edited, so packet threads reading the volatile reference
    /// never see a half-built set.
    /// </summary>
    private volatile HashSet<string> _targetPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Process id to whether its executable is in _targetPaths; emptied only by DisableInternal.
    /// </summary>
    private readonly ConcurrentDictionary<uint, bool> _processMatchCache = new();

    public bool IsActive { get; private set; }

    public bool ExcludeMode
    {
        get { lock (_syncRoot) return _excludeMode; }
    }

    public IReadOnlyList<string> ApplicationPaths
    {
        // Returns a copy made under the lock, so callers can enumerate it while the list is
        // replaced.
        get { lock (_syncRoot) return [.. _applicationPaths]; }
    }

    public void Initialize()
    {
        _logger.LogInformation("SplitTunnelAppProvider: disabled for diagnostics, skipping initialization.");
    }

    public bool Enable(IEnumerable<string> applicationPaths)
    {
        _logger.LogInformation("SplitTunnelAppProvider: disabled for diagnostics.");
        return false;
    }

    public bool SetExcludeMode(bool excludeMode)
    {
        return true;
    }

    public void Disable()
    {
    }

    /// <summary>
    /// Starts a fresh WinDivert session from the current settings and returns true only when all
    /// three handles are open, the threads are running and the desired state is still on. It
    /// returns false without opening anything when the state is off, the list is empty, no VPN
    /// interface is up or no physical adapter is found.
    /// </summary>
    private bool TryApplyRules()
    {
        List<string> applicationPaths;
        bool excludeMode;

        // Snapshot the settings under the lock so the rest of the setup works on stable values.
        lock (_syncRoot)
        {
            if (!_desiredState || _applicationPaths.Count == 0)
                return false;

            applicationPaths = [.. _applicationPaths];
            excludeMode = _excludeMode;
        }

        if (!IsVpnConnected())
        {
            _logger.LogInformation("SplitTunnelAppProvider: VPN is not connected, split tunneling for apps will be applied when VPN connects.");
            return false;
        }

        var physicalAdapter = GetPhysicalAdapterInfo();
        if (physicalAdapter == null)
        {
            _logger.LogInformation("SplitTunnelAppProvider: physical adapter info was not found, split tunneling was not applied.");
            return false;
        }

        // Zero when no VPN adapter is found; InboundLoop then leaves the interface index of
        // replies unchanged.
        var vpnIfIdx = GetVpnAdapterIfIdx();

        try
        {
            // Tears down any earlier session first, so handles and threads are never duplicated
            // and stale NAT entries are dropped.
            DisableInternal();

            _physicalIpRaw = IpToRaw(physicalAdapter.Value.Ip);
            _physicalIfIdx = physicalAdapter.Value.IfIdx;
            _vpnIfIdx = vpnIfIdx;

            _targetPaths = new HashSet<string>(applicationPaths, StringComparer.OrdinalIgnoreCase);
            _stopping = false;

            string physicalIp = physicalAdapter.Value.Ip.ToString();

            // The error message below labels this handle as the flow handle; FlowLoop reads it
            // with no packet buffer.
            _flowHandle = WinDivertNative.WinDivertOpen(
                "true",
                2,
                1000,
                5);

            if (_flowHandle == WinDivertNative.InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"WinDivertOpen(Flow) failed, error {error}");
            }

            _outboundHandle = WinDivertNative.WinDivertOpen(
                "outbound and ip and (tcp or udp)",
                0,
                1001,
                0);

            if (_outboundHandle == WinDivertNative.InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"WinDivertOpen(outbound) failed, error {error}");
            }

            // Only packets addressed to the physical IP are captured inbound, because those are
            // the replies to rewritten outbound traffic.
            string inboundFilter = $"inbound and ip.DstAddr == {physicalIp} and (tcp or udp)";
            _inboundHandle = WinDivertNative.WinDivertOpen(
                inboundFilter,
                0,
                1001,
                0);

            if (_inboundHandle == WinDivertNative.InvalidHandle)
            {
                int error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException($"WinDivertOpen(inbound) failed, error {error}");
            }

            _flowThread = new Thread(FlowLoop) { IsBackground = true, Name = "SplitTunnel-Flow" };
            _outboundThread = new Thread(OutboundLoop) { IsBackground = true, Name = "SplitTunnel-Outbound" };
            _inboundThread = new Thread(InboundLoop) { IsBackground = true, Name = "SplitTunnel-Inbound" };

            _flowThread.Start();
            _outboundThread.Start();
            _inboundThread.Start();

            // The desired state may have been turned off while the handles were opening, so it is
            // checked again under the lock before marking the provider active.
            lock (_syncRoot)
            {
                if (!_desiredState)
                {
                    DisableInternal();
                    return false;
                }

                IsActive = true;
            }

            _logger.LogInformation(
                $"SplitTunnelAppProvider: started WinDivert split tunneling for {applicationPaths.Count} app(s), " +
                $"excludeMode={excludeMode}, physicalIP={physicalIp}.");

            return true;
        }
        catch (Exception ex)
        {
            // Any handle opened before the failure is closed here, so a partial setup never stays
            // open.
            DisableInternal();
            _logger.LogError($"SplitTunnelAppProvider: failed to start split tunneling. {ex}");
            return false;
        }
    }

    /// <summary>
    /// Stop order matters: _stopping is set first, then the handles are closed so a WinDivertRecv
    /// blocked in a loop fails and the thread breaks out. Only after that is each thread joined for
    /// at most two seconds. The tables are cleared last so lookups from a new session start empty.
    /// </summary>
    private void DisableInternal()
    {
        _stopping = true;

        CloseHandle(ref _flowHandle);
        CloseHandle(ref _outboundHandle);
        CloseHandle(ref _inboundHandle);

        _flowThread?.Join(2_000);
        _outboundThread?.Join(2_000);
        _inboundThread?.Join(2_000);

        _flowThread = null;
        _outboundThread = null;
        _inboundThread = null;

        _flowTable.Clear();
        _natTable.Clear();
        _processMatchCache.Clear();

        lock (_syncRoot)
        {
            IsActive = false;
        }
    }

    /// <summary>
    /// Interlocked.Exchange leaves the field zero before closing, so a second call or a loop
    /// reading the field never closes or uses the same handle twice.
    /// </summary>
    private static void CloseHandle(ref IntPtr handle)
    {
        var oldHandle = Interlocked.Exchange(ref handle, IntPtr.Zero);
        if (oldHandle != IntPtr.Zero && oldHandle != WinDivertNative.InvalidHandle)
            WinDivertNative.WinDivertClose(oldHandle);
    }

    /// <summary>
    /// The handle is reread every iteration so closing it ends the loop. Event 1 adds the flow's
    /// process id to _flowTable. Event 2 removes the flow and also the NAT entry built with the
    /// same remote address, remote port and local port that OutboundLoop uses.
    /// </summary>
    private unsafe void FlowLoop()
    {
        WinDivertNative.WinDivertAddress address = default;

        try
        {
            while (!_stopping)
            {
                IntPtr handle = _flowHandle;
                if (handle == IntPtr.Zero)
                    break;

                if (!WinDivertNative.WinDivertRecv(handle, null, 0, out _, ref address))
                    break;

                if (address.Event == 1)
                {
                    ref WinDivertNative.WinDivertDataFlow flow = ref address.Flow;

                    var key = new FlowKey(
                        flow.Protocol,
                        flow.LocalAddrV4,
                        flow.LocalPort,
                        flow.RemoteAddrV4,
                        flow.RemotePort);

                    _flowTable[key] = flow.ProcessId;
                }
                else if (address.Event == 2)
                {
                    ref WinDivertNative.WinDivertDataFlow flow = ref address.Flow;

                    var key = new FlowKey(
                        flow.Protocol,
                        flow.LocalAddrV4,
                        flow.LocalPort,
                        flow.RemoteAddrV4,
                        flow.RemotePort);
                    _flowTable.TryRemove(key, out _);

                    var natKey = new NatKey(
                        flow.Protocol,
                        flow.RemoteAddrV4,
                        flow.RemotePort,
                        flow.LocalPort);
                    _natTable.TryRemove(natKey, out _);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors caused by closing handles during shutdown are expected, so only errors while
            // running are logged.
            if (!_stopping)
                _logger.LogError($"SplitTunnelAppProvider: FlowLoop error. {ex}");
        }
    }

    /// <summary>
    /// Every captured packet is re-injected by WinDivertSend whether or not it was changed; without
    /// that, traffic from other processes would be dropped. A packet is rewritten only when it has
    /// a full 20-byte IPv4 header plus the 4 port bytes, its flow is known and ShouldBypassVpn
    /// returns true.
    /// </summary>
    private unsafe void OutboundLoop()
    {
        byte[] buffer = new byte[65535];
        WinDivertNative.WinDivertAddress address = default;

        try
        {
            while (!_stopping)
            {
                IntPtr handle = _outboundHandle;
                if (handle == IntPtr.Zero)
                    break;

                fixed (byte* p = buffer)
                {
                    if (!WinDivertNative.WinDivertRecv(handle, p, 65535, out uint recvLen, ref address))
                        break;

                    Span<byte> packet = new(buffer, 0, (int)recvLen);

                    if (recvLen >= 20)
                    {
                        byte protocol = WinDivertNative.GetProtocol(packet);
                        if (protocol == WinDivertNative.ProtoTcp || protocol == WinDivertNative.ProtoUdp)
                        {
                            int ipHeaderLen = WinDivertNative.GetIpHeaderLength(packet);
                            // Four bytes after the IP header hold the source and destination
                            // ports, the only transport fields read here.
                            if (recvLen >= ipHeaderLen + 4)
                            {
                                uint srcAddr = WinDivertNative.ReadSrcAddr(packet);
                                uint dstAddr = WinDivertNative.ReadDstAddr(packet);

                                Span<byte> transport = packet[ipHeaderLen..];
                                ushort srcPort = WinDivertNative.ReadSrcPort(transport);
                                ushort dstPort = WinDivertNative.ReadDstPort(transport);

                                var flowKey = new FlowKey(protocol, srcAddr, srcPort, dstAddr, dstPort);
                                if (_flowTable.TryGetValue(flowKey, out uint processId) &&
                                    ShouldBypassVpn(processId))
                                {
                                    // Keyed by the remote end and local port so InboundLoop can
                                    // find it from a reply's source address, source port and
                                    // destination port.
                                    var natKey = new NatKey(protocol, dstAddr, dstPort, srcPort);
                                    _natTable[natKey] = srcAddr;

                                    WinDivertNative.WriteSrcAddr(packet, _physicalIpRaw);

                                    // Sending the rewritten packet on the physical interface index
                                    // makes it leave outside the VPN.
                                    address.Network.IfIdx = _physicalIfIdx;
                                    address.Network.SubIfIdx = 0;

                                    // The source address has changed, so the IP and transport
                                    // checksums must be recomputed or the packet would be
                                    // rejected.
                                    WinDivertNative.WinDivertHelperCalcChecksums(p, recvLen, ref address, 0);
                                }
                            }
                        }
                    }

                    WinDivertNative.WinDivertSend(handle, p, recvLen, out _, ref address);
                }
            }
        }
        catch (Exception ex)
        {
            if (!_stopping)
                _logger.LogError($"SplitTunnelAppProvider: OutboundLoop error. {ex}");
        }
    }

    /// <summary>
    /// Mirrors OutboundLoop for replies. Example: an app on VPN address A talks to server S:443
    /// from local port 50000. Outbound stored (TCP, S, 443, 50000) -&gt; A. A reply from S:443 to
    /// port 50000 matches that key, its destination is set back to A and it is re-injected on the
    /// VPN interface so the app's socket receives it.
    /// </summary>
    private unsafe void InboundLoop()
    {
        byte[] buffer = new byte[65535];
        WinDivertNative.WinDivertAddress address = default;

        try
        {
            while (!_stopping)
            {
                IntPtr handle = _inboundHandle;
                if (handle == IntPtr.Zero)
                    break;

                fixed (byte* p = buffer)
                {
                    if (!WinDivertNative.WinDivertRecv(handle, p, 65535, out uint recvLen, ref address))
                        break;

                    Span<byte> packet = new(buffer, 0, (int)recvLen);

                    if (recvLen >= 20)
                    {
                        byte protocol = WinDivertNative.GetProtocol(packet);
                        if (protocol == WinDivertNative.ProtoTcp || protocol == WinDivertNative.ProtoUdp)
                        {
                            int ipHeaderLen = WinDivertNative.GetIpHeaderLength(packet);
                            if (recvLen >= ipHeaderLen + 4)
                            {
                                uint srcAddr = WinDivertNative.ReadSrcAddr(packet);
                                Span<byte> transport = packet[ipHeaderLen..];
                                ushort srcPort = WinDivertNative.ReadSrcPort(transport);
                                ushort dstPort = WinDivertNative.ReadDstPort(transport);

                                var natKey = new NatKey(protocol, srcAddr, srcPort, dstPort);
                                if (_natTable.TryGetValue(natKey, out uint originalDstIp))
                                {
                                    WinDivertNative.WriteDstAddr(packet, originalDstIp);

                                    if (_vpnIfIdx != 0)
                                        address.Network.IfIdx = _vpnIfIdx;

                                    WinDivertNative.WinDivertHelperCalcChecksums(p, recvLen, ref address, 0);
                                }
                            }
                        }
                    }

                    // Re-injected unconditionally, so inbound traffic without a NAT entry passes
                    // through unchanged.
                    WinDivertNative.WinDivertSend(handle, p, recvLen, out _, ref address);
                }
            }
        }
        catch (Exception ex)
        {
            if (!_stopping)
                _logger.LogError($"SplitTunnelAppProvider: InboundLoop error. {ex}");
        }
    }

    /// <summary>
    /// Exclude mode decides which side bypasses. With excludeMode true, listed apps leave outside
    /// the VPN; with false, only listed apps stay in it and everything else bypasses.
    /// </summary>
    private bool ShouldBypassVpn(uint processId)
    {
        bool isTarget = IsTargetProcess(processId);

        bool excludeMode;
        lock (_syncRoot)
        {
            excludeMode = _excludeMode;
        }

        return excludeMode ? isTarget : !isTarget;
    }

    /// <summary>
    /// The executable path is resolved once per process id. Any failure, such as an exited process
    /// or a denied MainModule read, counts as no match, and that false result is cached as well.
    /// </summary>
    private bool IsTargetProcess(uint processId)
    {
        if (_processMatchCache.TryGetValue(processId, out bool cached))
            return cached;

        bool isMatch = false;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            string? fileName = process.MainModule?.FileName;
            if (fileName != null)
                isMatch = _targetPaths.Contains(fileName);
        }
        catch
        {
        }

        _processMatchCache[processId] = isMatch;
        return isMatch;
    }

    /// <summary>
    /// Online starts the rules on the thread pool only when split tunneling is wanted, keeping the
    /// adapter scan and handle opening off the messenger's thread. Invalid and Offline tear the
    /// session down.
    /// </summary>
    private void OnVpnStateChanged(object recipient, VpnStateChangedMessage message)
    {
        switch (message.NewState)
        {
            case VpnManager.Abstracts.Entities.VpnState.Online:
                {
                    lock (_syncRoot)
                    {
                        if (!_desiredState)
                            return;
                    }
                    _ = Task.Run(TryApplyRules);
                    break;
                }
            case VpnManager.Abstracts.Entities.VpnState.Invalid:
            case VpnManager.Abstracts.Entities.VpnState.Offline:
                {
                    DisableInternal();
                    break;
                }
        }
    }

    private static uint IpToRaw(IPAddress ip)
    {
        return BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
    }

    /// <summary>
    /// Returns the first Up Ethernet or Wi-Fi interface that is not VPN-like, has an IPv4 gateway
    /// and has an IPv4 unicast address, paired with its IPv4 interface index. Null when none
    /// qualifies or enumeration throws.
    /// </summary>
    private (IPAddress Ip, uint IfIdx)? GetPhysicalAdapterInfo()
    {
        try
        {
            var interfaces = NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .Where(ni => !IsVpnInterface(ni))
                .Where(ni => ni.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211);

            foreach (var networkInterface in interfaces)
            {
                var ipProperties = networkInterface.GetIPProperties();
                if (!ipProperties.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    continue;

                var ipv4Address = ipProperties.UnicastAddresses
                    .Select(ua => ua.Address)
                    .FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                if (ipv4Address == null)
                    continue;

                var ipv4Properties = ipProperties.GetIPv4Properties();
                return (ipv4Address, (uint)ipv4Properties.Index);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"SplitTunnelAppProvider: failed to detect physical adapter info. {ex}");
        }

        return null;
    }

    /// <summary>
    /// Uses the first Up interface that IsVpnInterface accepts, or 0 when none is found or lookup
    /// fails.
    /// </summary>
    private uint GetVpnAdapterIfIdx()
    {
        try
        {
            var vpn = NetworkInterface
                .GetAllNetworkInterfaces()
                .FirstOrDefault(ni => ni.OperationalStatus == OperationalStatus.Up && IsVpnInterface(ni));

            if (vpn != null)
                return (uint)vpn.GetIPProperties().GetIPv4Properties().Index;
        }
        catch (Exception ex)
        {
            _logger.LogError($"SplitTunnelAppProvider: failed to detect VPN adapter index. {ex}");
        }

        return 0;
    }

    private bool IsVpnConnected()
    {
        try
        {
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Any(ni => ni.OperationalStatus == OperationalStatus.Up && IsVpnInterface(ni));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Substring match on the lowercased name and description, so any adapter whose text contains
    /// one of these words counts as VPN, e.g. "Wintun Userspace Tunnel".
    /// </summary>
    private static bool IsVpnInterface(NetworkInterface networkInterface)
    {
        string text = (networkInterface.Name + " " + networkInterface.Description).ToLowerInvariant();
        return text.Contains("tap")
            || text.Contains("tun")
            || text.Contains("vpn")
            || text.Contains("wireguard")
            || text.Contains("amnezia")
            || text.Contains("openvpn")
            || text.Contains("wintun");
    }

    /// <summary>
    /// Empty, whitespace-only and malformed JSON all give an empty list; a JSON null also gives an
    /// empty list through the ?? fallback.
    /// </summary>
    private static IReadOnlyList<string> LoadApplicationPaths()
    {
        string json = SettingsProvider.Instance.GetSetting(SettingKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<string>();

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// After storing the JSON, a ChangeSettingsMessage carrying the same key and JSON is broadcast
    /// so listeners can react.
    /// </summary>
    private static void SaveApplicationPaths(IReadOnlyList<string> applicationPaths)
    {
        string json = JsonSerializer.Serialize(applicationPaths.ToList());
        SettingsProvider.Instance.SetSetting(SettingKey, json);
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(SettingKey, json));
    }

    private static bool LoadExcludeMode()
    {
        // Defaults to true, matching the initial value of _excludeMode.
        return SettingsProvider.Instance.GetSetting(ExcludeModeSettingKey, true);
    }

    private static void SaveExcludeMode(bool excludeMode)
    {
        SettingsProvider.Instance.SetSetting(ExcludeModeSettingKey, excludeMode);
    }

    /// <summary>
    /// Keeps only existing .exe files as trimmed full paths, deduplicated and sorted
    /// case-insensitively. Example: "C:\\Apps\\Tool.EXE " and "c:\\apps\\tool.exe" become one
    /// entry, while a missing file or a .dll is skipped. Null input gives an empty list.
    /// </summary>
    private static List<string> NormalizeApplicationPaths(IEnumerable<string> applicationPaths)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (applicationPaths == null)
            return [.. result];

        foreach (string applicationPath in applicationPaths)
        {
            if (string.IsNullOrWhiteSpace(applicationPath))
                continue;

            string fullPath = Path.GetFullPath(applicationPath.Trim());
            if (!File.Exists(fullPath))
                continue;

            if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                continue;

            result.Add(fullPath);
        }

        return [.. result.OrderBy(path => path, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Value equality over all five fields lets a packet's addresses and ports find the flow
    /// recorded by FlowLoop.
    /// </summary>
    private readonly record struct FlowKey(
        byte Protocol,
        uint LocalAddr,
        ushort LocalPort,
        uint RemoteAddr,
        ushort RemotePort);

    /// <summary>
    /// Holds only the local port, not the local address, because the local address of the reply is
    /// the rewritten physical IP rather than the original one.
    /// </summary>
    private readonly record struct NatKey(
        byte Protocol,
        uint RemoteAddr,
        ushort RemotePort,
        ushort LocalPort);
}
