/*
 * Points the VPN tunnel adapter's DNS server at a configured address through the iphlpapi
 * per-interface DNS settings API, and remembers the adapter's previous name servers so they can be
 * put back. ApplyAsync resolves the configured value to an IP and waits for the tunnel adapter to
 * appear. It then saves that adapter's original servers the first time, writes the new value and
 * flushes the resolver cache. RestoreAsync writes the saved value back and clears the saved state.
 * Both run under a one-slot semaphore so they never interleave over the two saved fields, and they
 * log failures instead of throwing them.
 */
using beltetro.ellaLin.Core.Helpers;
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Core.Interop;

internal sealed class WindowsDnsManager
{
    private const uint DnsInterfaceSettingsVersion1 = 1;
    private const ulong DnsSettingNameServer = 0x0000000000000002UL;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A non-null value means _originalNameServers has already been captured for this interface.
    /// That saved string may itself be null when the adapter had no servers.
    /// </summary>
    private Guid? _configuredInterface;
    private string? _originalNameServers;

    public async Task ApplyAsync(VpnProtocol? protocol, string configuredDns, Action<string> log)
    {
        await _gate.WaitAsync();
        try
        {
            string dnsAddress = await ResolveDnsAddressAsync(configuredDns);
            NetworkInterface? tunnel = await WaitForTunnelAsync(protocol);
            if (tunnel is null || !Guid.TryParse(tunnel.Id, out Guid interfaceGuid))
            {
                log("Windows DNS: active tunnel interface was not found; protocol config DNS remains in effect.");
                return;
            }

            // Moving to a different adapter restores the old one first. That clears both fields,
            // so the block below captures the new adapter's originals.
            if (_configuredInterface is { } existing && existing != interfaceGuid)
                RestoreCore(log);

            // Originals are captured only once per interface. Applying twice to the same adapter
            // keeps the first saved value instead of saving the address written earlier.
            if (_configuredInterface is null)
            {
                _originalNameServers = ReadNameServers(interfaceGuid);
                _configuredInterface = interfaceGuid;
            }

            WriteNameServers(interfaceGuid, dnsAddress);
            IpHelperApiNative.DnsFlushResolverCache();
            log($"Windows DNS: '{dnsAddress}' applied natively to '{tunnel.Name}'.");
        }
        catch (EntryPointNotFoundException exception)
        {
            log($"Windows DNS API is unavailable on this Windows version: {exception.Message}");
        }
        catch (Exception exception)
        {
            log($"Windows DNS configuration failed: {exception.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestoreAsync(Action<string> log)
    {
        await _gate.WaitAsync();
        try
        {
            RestoreCore(log);
        }
        catch (Exception exception)
        {
            log($"Windows DNS restore failed: {exception.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void RestoreCore(Action<string> log)
    {
        // Does nothing when no interface is configured.
        if (_configuredInterface is not { } interfaceGuid) return;
        bool tunnelStillExists = NetworkInterface.GetAllNetworkInterfaces()
            .Any(networkInterface => Guid.TryParse(networkInterface.Id, out Guid guid) && guid == interfaceGuid);
        // Writing is skipped for an adapter that no longer exists. The cache is flushed and the
        // state cleared either way.
        if (tunnelStillExists)
            WriteNameServers(interfaceGuid, _originalNameServers);

        IpHelperApiNative.DnsFlushResolverCache();
        log(tunnelStillExists
            ? "Windows DNS: previous interface DNS settings restored and resolver cache flushed."
            : "Windows DNS: tunnel interface was removed; resolver cache flushed.");
        // If WriteNameServers throws, these lines are not reached. The saved state stays and the
        // exception goes to the caller.
        _configuredInterface = null;
        _originalNameServers = null;
    }

    private static async Task<string> ResolveDnsAddressAsync(string value)
    {
        // A literal IP is returned in normalized form. A hostname is resolved, preferring the
        // first IPv4 result, then the first result of any family, and throwing if there are none;
        // ApplyAsync catches and logs that.
        if (IPAddress.TryParse(value, out IPAddress? literal)) return literal.ToString();
        IReadOnlyList<IPAddress> addresses = await AppDnsResolver.ResolveAsync(value);
        return addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString()
            ?? addresses.FirstOrDefault()?.ToString()
            ?? throw new InvalidOperationException($"DNS server hostname '{value}' did not resolve.");
    }

    private static async Task<NetworkInterface?> WaitForTunnelAsync(VpnProtocol? protocol)
    {
        // Makes 12 attempts with a 250 ms delay after each miss, so it gives up after about 3
        // seconds.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            NetworkInterface? tunnel = FindTunnel(protocol);
            if (tunnel is not null) return tunnel;
            await Task.Delay(250);
        }
        return null;
    }

    private static NetworkInterface? FindTunnel(VpnProtocol? protocol)
    {
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        // For OpenVpn and Xray the known TAP adapter is tried first by exact ID. The keyword
        // search below is used only if that adapter is not found.
        if (protocol is VpnProtocol.OpenVpn or VpnProtocol.Xray
            && TryGetTapAdapterId(out string tapAdapterId))
        {
            NetworkInterface? tapAdapter = interfaces.FirstOrDefault(networkInterface =>
                string.Equals(networkInterface.Id, tapAdapterId, StringComparison.OrdinalIgnoreCase));
            if (tapAdapter is not null) return tapAdapter;
        }

        // A null or unlisted protocol falls to the last arm.
        string[] keywords = protocol switch
        {
            VpnProtocol.OpenVpn or VpnProtocol.Xray => ["beltetro.name VPN", "openvpn", "wintun"],
            VpnProtocol.AmneziaWg => ["beltetro.ellaLin", "amnezia", "wireguard"],
            VpnProtocol.Native => ["hidemyvpn", "wintun"],
            _ => ["beltetro.name", "hidemyvpn"],
        };
        return interfaces
            .Where(networkInterface => networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(networkInterface => keywords.Any(keyword => ContainsNormalized(networkInterface.Name, keyword)
                                                               || ContainsNormalized(networkInterface.Description, keyword)))
            .OrderByDescending(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
            .FirstOrDefault();
    }

    private static bool TryGetTapAdapterId(out string adapterId)
    {
        // Any exception from the lookup counts as no adapter rather than failing the search.
        adapterId = string.Empty;
        try
        {
            if (!OpenVpnProcessGuard.TryGetTapAdapterGuid("beltetro.name VPN", out Guid guid))
                return false;

            // The "B" format gives the braced GUID form, which is compared case-insensitively with
            // NetworkInterface.Id.
            adapterId = guid.ToString("B");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }


    /// <summary>
    /// Both sides keep only letters and digits, so "beltetro.name VPN" and "beltetro.ellaLin" both
    /// become "beltetroellaLin" and match, e.g., "Beltetro-Name VPN Adapter".
    /// </summary>
    private static bool ContainsNormalized(string value, string pattern)
    {
        static string Normalize(string text)
            => new(text.Where(char.IsLetterOrDigit).ToArray());

        return Normalize(value)
            .Contains(Normalize(pattern), StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadNameServers(Guid interfaceGuid)
    {
        // Version must be set before the call. On a nonzero result it throws before the try, so
        // the free call is not made.
        DnsInterfaceSettings settings = new() { Version = DnsInterfaceSettingsVersion1 };
        uint result = GetInterfaceDnsSettings(interfaceGuid, ref settings);
        if (result != 0) throw new InvalidOperationException($"GetInterfaceDnsSettings failed with error {result}.");
        try
        {
            // The string is copied into managed memory before the native buffer is released in the
            // finally block.
            return settings.NameServer == nint.Zero ? null : Marshal.PtrToStringUni(settings.NameServer);
        }
        finally
        {
            FreeInterfaceDnsSettings(ref settings);
        }
    }

    private static void WriteNameServers(Guid interfaceGuid, string? nameServers)
    {
        // A null or blank value is written as a null pointer, so a saved original of null goes
        // back as no string.
        nint nameServer = string.IsNullOrWhiteSpace(nameServers)
            ? nint.Zero
            : Marshal.StringToHGlobalUni(nameServers);
        try
        {
            DnsInterfaceSettings settings = new()
            {
                Version = DnsInterfaceSettingsVersion1,
                Flags = DnsSettingNameServer,
                NameServer = nameServer,
            };
            uint result = SetInterfaceDnsSettings(interfaceGuid, ref settings);
            if (result != 0) throw new InvalidOperationException($"SetInterfaceDnsSettings failed with error {result}.");
        }
        finally
        {
            if (nameServer != nint.Zero) Marshal.FreeHGlobal(nameServer);
        }
    }

    /// <summary>
    /// The layout must match DNS_INTERFACE_SETTINGS; padding after Version puts Flags at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DnsInterfaceSettings
    {
        public uint Version;
        public ulong Flags;
        public nint Domain;
        public nint NameServer;
        public nint SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLlmnr;
        public uint QueryAdapterName;
        public nint ProfileNameServer;
    }

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetInterfaceDnsSettings(Guid interfaceGuid, ref DnsInterfaceSettings settings);

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern void FreeInterfaceDnsSettings(ref DnsInterfaceSettings settings);

    [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint SetInterfaceDnsSettings(Guid interfaceGuid, ref DnsInterfaceSettings settings);
}
