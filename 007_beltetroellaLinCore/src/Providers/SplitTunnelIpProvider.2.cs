/*
 * Keeps a user list of split-tunnel IP addresses and an include/exclude flag in application
 * settings, and rewrites Xray and WireGuard configuration text so that local LAN ranges leave the
 * tunnel while chosen hosts are forced through it. Stored addresses are read back through a parser
 * that accepts JSON or delimited text, then normalized. Each save of the list normalizes it again,
 * stores the JSON and broadcasts a ChangeSettingsMessage. The Xray path reorders outbounds around
 * a proxy and a direct outbound and builds ordered routing rules. The WireGuard path replaces
 * AllowedIPs with the IPv4 space minus the LAN ranges, plus server and forced-host entries. Both
 * rest on a shared CIDR arithmetic core that holds addresses as non-negative BigIntegers and
 * subtracts ranges by recursive halving.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

using CommunityToolkit.Mvvm.Messaging;

using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// The only instance state is the logger; the address list and mode live in settings, so separate
/// instances read and write the same data.
/// </summary>
public class SplitTunnelIpProvider
{
    private readonly ILogger _logger = ServiceLocator.Logger;
    /// <summary>
    /// Both domain lists are empty as declared, so no domain rules are built from them and they
    /// never cause the direct outbound to be added on their own.
    /// </summary>
    internal static readonly IReadOnlyList<string> TestTunnelDomains = [];
    internal static readonly IReadOnlyList<string> TestBypassDomains = [];
    internal static readonly IReadOnlyList<string> LocalLanIpv4Cidrs =
    [
        .. VpnBypassProvider.LocalLanRoutes.Select(route => $"{route.Network}/{MaskToPrefixLength(route.Mask)}")
    ];
    /// <summary>
    /// Computed on the first read of WireGuardBypassIpv4Cidrs and cached for the process; the
    /// default Lazy mode runs the factory once even when several threads read it first.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> WireGuardBypassCidrsLazy = new(ComputeTunnelIpv4Cidrs);
    private static IReadOnlyList<string> WireGuardBypassIpv4Cidrs => WireGuardBypassCidrsLazy.Value;
    private const string DirectOutboundTag = "direct";
    private const string ProxyOutboundTag = "proxy";
    /// <summary>
    /// Xray domain strategy: when no domain rule matches, the domain is resolved and the IP rules
    /// are tried against the result.
    /// </summary>
    private const string XrayDomainStrategy = "IPIfNonMatch";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Group 1 captures the rest of the line after "AllowedIPs ="; with Multiline, and since '.'
    /// does not cross a newline, each match ends at its line end.
    /// </summary>
    private const string AllowedIpsPattern = @"AllowedIPs\s*=\s*(.+)";

    private static IReadOnlyList<string> ComputeTunnelIpv4Cidrs()
    {
        // Starts from the whole IPv4 space as one range (address 0, prefix 0) and carves out each
        // LAN range; SubtractSingleRange shows how one exclusion splits into pieces.
        List<(BigInteger Address, int PrefixLength)> sourceCidrs = [(BigInteger.Zero, 0)];
        foreach (string localLanCidr in LocalLanIpv4Cidrs)
        {
            sourceCidrs = SubtractRange(sourceCidrs, ParseCidr(localLanCidr), 32);
        }

        return [.. sourceCidrs.Select(FormatIpv4Cidr)];
    }

    public IReadOnlyList<string> GetIpAddresses()
    {
        // A missing setting yields an empty string, which ParseIpAddresses maps to an empty list.
        string rawValue = SettingsProvider.Instance.GetSetting<string>("SplitTunnelIpAddressesJson", string.Empty);

        // Values are normalized again on read, so delimited text or invalid entries in the setting
        // still come back as canonical, distinct, sorted addresses.
        return NormalizeIpAddresses(ParseIpAddresses(rawValue));
    }

    public IReadOnlyList<string> GetIpCidrs()
    {
        // Each address becomes a single-host CIDR, /32 for IPv4 and /128 for IPv6; the inputs are
        // already canonical, so the parse inside ToCidr succeeds.
        return [.. GetIpAddresses().Select(ToCidr)];
    }

    public bool GetIncludeMode()
    {
        // The default of false means exclude mode, matching the wording in SaveIncludeMode's log.
        return SettingsProvider.Instance.GetSetting<bool>("SplitTunnelIpIncludeMode", false);
    }

    public bool HasIpAddresses()
    {
        return GetIpAddresses().Count > 0;
    }

    public void SaveIpAddresses(IEnumerable<string> ipAddresses)
    {
        // Normalizing here drops invalid entries and duplicates, so the stored JSON array is
        // canonical and sorted.
        IReadOnlyList<string> normalizedIpAddresses = NormalizeIpAddresses(ipAddresses);
        string serialized = JsonSerializer.Serialize(normalizedIpAddresses);

        SettingsProvider.Instance.SetSetting("SplitTunnelIpAddressesJson", serialized);
        // Subscribers receive the exact serialized string that was stored, under the same key.
        WeakReferenceMessenger.Default.Send(
            new ChangeSettingsMessage("SplitTunnelIpAddressesJson", serialized));

        _logger.LogInformation(
            $"Saved {normalizedIpAddresses.Count} split-tunneling IP address(es).");
    }

    public void SaveIncludeMode(bool includeMode)
    {
        SettingsProvider.Instance.SetSetting("SplitTunnelIpIncludeMode", includeMode);
        WeakReferenceMessenger.Default.Send(
            new ChangeSettingsMessage("SplitTunnelIpIncludeMode", includeMode));

        _logger.LogInformation(
            "Saved split-tunneling IP mode: " + (includeMode ? "include" : "exclude") + ".");
    }

    public bool TryAddIpAddress(string ipAddress)
    {
        // The input is canonicalized first, so that, for example, "2001:DB8::0001" and
        // "2001:db8::1" count as the same address.
        if (!TryNormalizeIpAddress(ipAddress, out string normalizedIpAddress))
        {
            return false;
        }

        HashSet<string> ipAddresses = GetIpAddresses().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Invalid input or an address already present returns false; nothing is saved and no
        // message is sent.
        if (!ipAddresses.Add(normalizedIpAddress))
        {
            return false;
        }

        // SaveIpAddresses sorts the set again, so insertion order is not kept.
        SaveIpAddresses(ipAddresses);
        return true;
    }

    public bool RemoveIpAddress(string ipAddress)
    {
        if (!TryNormalizeIpAddress(ipAddress, out string normalizedIpAddress))
        {
            return false;
        }

        HashSet<string> ipAddresses = GetIpAddresses().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An address that is not in the list returns false without saving, which leaves the stored
        // value and subscribers untouched.
        if (!ipAddresses.Remove(normalizedIpAddress))
        {
            return false;
        }

        SaveIpAddresses(ipAddresses);
        return true;
    }

    public void ClearIpAddresses()
    {
        // Stores an empty JSON array. On read, ParseIpAddresses falls through to splitting "[]",
        // which normalization then discards, so the list reads back empty.
        SaveIpAddresses([]);
    }

    public string ApplyToWireGuardConfig(string config)
    {
        return config;
    }

    public string ApplyToOpenVpnConfig(string config)
    {
        return config;
    }

    public string ApplyToXrayConfig(string config, IEnumerable<string>? additionalIpAddresses = null)
    {
         // LAN bypass is on unless the setting was explicitly turned off.
         bool localNetworkEnabled = SettingsProvider.Instance.GetSetting<bool>("LocalNetworkEnabled", true);
         // These are host CIDRs that must go to the proxy even when they lie inside a LAN range.
         List<string> forcedTunnelCidrs = BuildForcedTunnelCidrs(additionalIpAddresses);

         // JsonNode.Parse throws on malformed JSON. Valid JSON whose root is not an object is
         // returned unchanged, as are configs without outbounds or whose first outbound is not an
         // object.
         JsonObject? rootNode = JsonNode.Parse(config) as JsonObject;
         if (rootNode == null)
         {
             return config;
         }

         JsonArray? outboundsArray = rootNode["outbounds"] as JsonArray;
         if (outboundsArray == null || outboundsArray.Count == 0)
         {
             return config;
         }

         JsonObject? proxyOutbound = outboundsArray[0] as JsonObject;
         if (proxyOutbound == null)
         {
             return config;
         }

         // The first outbound is treated as the proxy; when it has no tag it gets "proxy", so
         // routing rules can reference it.
         proxyOutbound["tag"] = proxyOutbound["tag"]?.GetValue<string>() ?? ProxyOutboundTag;
         string proxyOutboundTag = proxyOutbound["tag"]?.GetValue<string>() ?? ProxyOutboundTag;

         // Reuses an outbound tagged exactly "direct" (ordinal, case-sensitive), cloned because a
         // JsonNode can belong to only one parent; otherwise a new freedom outbound with that tag
         // is created.
         JsonObject directOutbound = outboundsArray
             .OfType<JsonObject>()
             .FirstOrDefault(outbound => string.Equals(
                 outbound["tag"]?.GetValue<string>(),
                 DirectOutboundTag,
                 StringComparison.Ordinal))
             ?.DeepClone() as JsonObject
             ?? new JsonObject
             {
                 ["protocol"] = "freedom",
                 ["tag"] = DirectOutboundTag,
             };

         // The proxy stays first, so it remains Xray's default outbound for traffic that no rule
         // matches.
         JsonArray reorderedOutbounds =
         [
             proxyOutbound.DeepClone() as JsonObject ?? new JsonObject()
         ];

         // The direct outbound is added only when a rule can target it. When it is left out, any
         // existing "direct" outbound disappears, because the loop below skips it as well.
         if (localNetworkEnabled ||
             TestBypassDomains.Count > 0)
         {
             reorderedOutbounds.Add(directOutbound);
         }

         // The remaining outbounds keep their order; those tagged "direct" are skipped, so the one
         // added above is not duplicated.
         foreach (JsonObject outbound in outboundsArray
             .Skip(1)
             .OfType<JsonObject>())
         {
             if (!string.Equals(
                 outbound["tag"]?.GetValue<string>(),
                 DirectOutboundTag,
                 StringComparison.Ordinal))
             {
                 reorderedOutbounds.Add(outbound.DeepClone());
             }
         }

         // Replaces the original array; the clones were needed because those nodes still belonged
         // to it.
         rootNode["outbounds"] = reorderedOutbounds;

         JsonArray routingRules = BuildXrayRoutingRules(localNetworkEnabled, proxyOutboundTag, forcedTunnelCidrs, TestTunnelDomains, TestBypassDomains);

         // In both branches the config's existing routing section is discarded, so only the rules
         // built here remain.
         if (routingRules.Count == 0)
         {
             rootNode.Remove("routing");
             return rootNode.ToJsonString(JsonOptions);
         }

         // Xray checks rules in order and the first match wins, so the order built by
         // BuildXrayRoutingRules decides precedence.
         rootNode["routing"] = new JsonObject
         {
             ["domainStrategy"] = XrayDomainStrategy,
             ["rules"] = routingRules
         };

         _logger.LogInformation(
             localNetworkEnabled
                 ? $"Applied Xray LAN bypass with {forcedTunnelCidrs.Count} forced VPN host route(s)."
                 : "Applied Xray full-tunnel routing with no LAN bypass routes.");

         return rootNode.ToJsonString(JsonOptions);
     }

    public string ApplyWireGuardBypassConfig(string config)
    {
        // Server entries are read only from the first AllowedIPs line, but the Replace below
        // rewrites every AllowedIPs line with the same list.
        Match match = Regex.Match(config, AllowedIpsPattern, RegexOptions.Multiline);

        // When the config has no AllowedIPs line, the match fails, this list is empty, and the
        // Replace below changes nothing. The IPv4 full-tunnel entry is dropped because the computed
        // ranges replace it. Any other existing entries are carried over.
        List<string> serverAllowedIps = [.. match.Groups[1].Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(cidr => cidr != "0.0.0.0/0")];

         // Order of the result: LAN-free IPv4 ranges, then the kept server entries such as an IPv6
         // default route, then the forced host CIDRs.
         IReadOnlyList<string> allowedIps = BuildWireGuardAllowedIps(
             serverAllowedIps,
             BuildForcedTunnelCidrs());

        string normalizedConfig = Regex.Replace(
            config,
            AllowedIpsPattern,
            $"AllowedIPs = {string.Join(", ", allowedIps)}",
            RegexOptions.Multiline);

        _logger.LogInformation(serverAllowedIps.Count > 0
              ? $"Modified WireGuard AllowedIPs to exclude LAN ranges; preserved {serverAllowedIps.Count} server-specific route(s): {string.Join(", ", serverAllowedIps)}."
              : "Modified WireGuard AllowedIPs to exclude LAN ranges.");

        return normalizedConfig;
    }

    public string ApplyWireGuardLocalBlockConfig(string config)
    {
        return config;
    }

    internal static IReadOnlyList<string> BuildWireGuardAllowedIps(
        IEnumerable<string>? serverAllowedIps,
        IEnumerable<string>? forcedTunnelCidrs)
    {
        // Distinct keeps the first occurrence, so a server entry that repeats a computed range
        // keeps the computed position. The case-insensitive comparison merges IPv6 text that
        // differs only in letter case, but not different spellings of the same range.
        return [.. WireGuardBypassIpv4Cidrs
            .Concat(serverAllowedIps ?? [])
            .Concat(forcedTunnelCidrs ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Rules are built in a fixed order that sets precedence: forced tunnel IPs to the proxy,
    /// bypass domains to direct, tunnel domains to the proxy, then LAN ranges to direct. Each input
    /// drops blank entries and case-insensitive duplicates. A rule is added only when its list is
    /// non-empty, so the result can be empty.
    /// </summary>
    internal static JsonArray BuildXrayRoutingRules(
        bool localNetworkEnabled,
        string proxyOutboundTag,
        IEnumerable<string>? forcedTunnelCidrs,
        IEnumerable<string>? tunnelDomains = null,
        IEnumerable<string>? bypassDomains = null)
    {
        List<string> normalizedForcedTunnelCidrs = [.. (forcedTunnelCidrs ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        List<string> normalizedBypassDomains = [.. (bypassDomains ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        List<string> normalizedTunnelDomains = [.. (tunnelDomains ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        JsonArray routingRules = [];

        // Placed first so that forced hosts reach the proxy before any direct rule can claim them.
        if (normalizedForcedTunnelCidrs.Count > 0)
        {
            routingRules.Add(new JsonObject
            {
                ["type"] = "field",
                ["ip"] = new JsonArray([.. normalizedForcedTunnelCidrs.Select(ip => (JsonNode)ip)]),
                ["outboundTag"] = proxyOutboundTag
            });
        }

        if (normalizedBypassDomains.Count > 0)
        {
            routingRules.Add(new JsonObject
            {
                ["type"] = "field",
                ["domain"] = new JsonArray([.. normalizedBypassDomains.Select(domain => (JsonNode)domain)]),
                ["outboundTag"] = DirectOutboundTag
            });
        }

        if (normalizedTunnelDomains.Count > 0)
        {
            routingRules.Add(new JsonObject
            {
                ["type"] = "field",
                ["domain"] = new JsonArray([.. normalizedTunnelDomains.Select(domain => (JsonNode)domain)]),
                ["outboundTag"] = proxyOutboundTag
            });
        }

        if (localNetworkEnabled)
        {
            List<(BigInteger Address, int PrefixLength)> localLanCidrs =
                [.. LocalLanIpv4Cidrs.Select(ParseCidr)];

            foreach (string forcedTunnelCidr in normalizedForcedTunnelCidrs)
            {
                localLanCidrs = SubtractRange(localLanCidrs, ParseCidr(forcedTunnelCidr), 32);
            }

            // When nothing remains after the subtraction, no direct IP rule is added.
            if (localLanCidrs.Count > 0)
            {
                List<string> localOnlyIpv4Cidrs = [.. localLanCidrs.Select(FormatIpv4Cidr)];

                routingRules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["ip"] = new JsonArray([.. localOnlyIpv4Cidrs.Select(ip => (JsonNode)ip)]),
                    ["outboundTag"] = DirectOutboundTag
                });
            }
        }

        return routingRules;
    }

    private static IReadOnlyList<string> ParseIpAddresses(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return [];
        }

        // A JsonException is swallowed so that non-JSON text reaches the delimited fallback.
        try
        {
            List<string>? deserialized = JsonSerializer.Deserialize<List<string>>(rawValue);
            if (deserialized is not null && deserialized.Count > 0)
            {
                return deserialized;
            }
        }
        catch (JsonException)
        {
        }

        return rawValue.Split(
            [',', ';', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static IReadOnlyList<string> NormalizeIpAddresses(IEnumerable<string>? ipAddresses)
    {
        HashSet<string> normalizedIpAddresses = new(StringComparer.OrdinalIgnoreCase);

        if (ipAddresses is null)
        {
            return [.. normalizedIpAddresses];
        }

        foreach (string ipAddress in ipAddresses)
        {
            if (TryNormalizeIpAddress(ipAddress, out string normalizedIpAddress))
            {
                normalizedIpAddresses.Add(normalizedIpAddress);
            }
        }

        return [.. normalizedIpAddresses.OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// On failure the out value is an empty string, which callers ignore. On success it is
    /// IPAddress.ToString(), the canonical text form, such as compressed lowercase IPv6.
    /// </summary>
    private static bool TryNormalizeIpAddress(string ipAddress, out string normalizedIpAddress)
    {
        normalizedIpAddress = string.Empty;

        if (!IPAddress.TryParse(ipAddress, out IPAddress? parsedIpAddress))
        {
            return false;
        }

        normalizedIpAddress = parsedIpAddress.ToString();
        return true;
    }

    private static string ToCidr(string ipAddress)
    {
        // Only called with parseable addresses, since IPAddress.Parse throws on anything else.
        return IPAddress.Parse(ipAddress).AddressFamily == AddressFamily.InterNetworkV6
            ? $"{ipAddress}/128"
            : $"{ipAddress}/32";
    }

    /// <summary>
    /// The bypass provider's routes plus any extra addresses go with VpnCp to
    /// VpnBypassProvider.GetForcedTunnelIpv4Hosts, and each host it returns becomes a single-host
    /// CIDR.
    /// </summary>
    private List<string> BuildForcedTunnelCidrs(IEnumerable<string>? additionalIpAddresses = null)
    {
        VpnBypassProvider vpnBypassProvider = ProviderLocator.VpnBypassProvider;

         return [.. VpnBypassProvider.GetForcedTunnelIpv4Hosts(
                vpnBypassProvider.VpnCp,
                 vpnBypassProvider.Routes.Concat(additionalIpAddresses ?? Array.Empty<string>()))
             .Select(ToCidr)];
     }

    private IReadOnlyList<string> BuildWireGuardExcludedAllowedIps(IReadOnlyList<string> ipAddresses)
    {
        List<(BigInteger Address, int PrefixLength)> sourceIpv4Cidrs =
            [.. WireGuardBypassIpv4Cidrs.Select(ParseCidr)];

        foreach ((BigInteger address, int prefixLength) in ipAddresses
            .Where(ip => IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetwork)
            .Select(ip => ParseCidr(ToCidr(ip))))
        {
            sourceIpv4Cidrs = SubtractRange(sourceIpv4Cidrs, (address, prefixLength), totalBits: 32);
        }

        List<(BigInteger Address, int PrefixLength)> ipv6Cidrs = [.. ipAddresses
            .Where(ip => IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetworkV6)
            .Select(ip => ParseCidr(ToCidr(ip)))];

        List<(BigInteger Address, int PrefixLength)> sourceIpv6Cidrs =
        [
            (BigInteger.Zero, 0)
        ];

        foreach ((BigInteger address, int prefixLength) in ipv6Cidrs)
        {
            sourceIpv6Cidrs = SubtractRange(sourceIpv6Cidrs, (address, prefixLength), totalBits: 128);
        }

        if (ipv6Cidrs.Count > 0)
        {
            _logger.LogInformation($"Applied {ipv6Cidrs.Count} IPv6 exclude route(s) to WireGuard config.");
        }

        return [
            .. sourceIpv4Cidrs.Select(FormatIpv4Cidr),
            .. sourceIpv6Cidrs.Select(FormatIpv6Cidr)
        ];
    }

    /// <summary>
    /// Subtracts one range from each source range and concatenates the pieces in source order.
    /// totalBits is 32 for IPv4 and 128 for IPv6.
    /// </summary>
    private static List<(BigInteger Address, int PrefixLength)> SubtractRange(
        IEnumerable<(BigInteger Address, int PrefixLength)> sourceCidrs,
        (BigInteger Address, int PrefixLength) excludedCidr,
        int totalBits)
    {
        List<(BigInteger Address, int PrefixLength)> result = [];

        foreach ((BigInteger address, int prefixLength) in sourceCidrs)
        {
            result.AddRange(SubtractSingleRange((address, prefixLength), excludedCidr, totalBits));
        }

        return result;
    }

    private static IEnumerable<(BigInteger Address, int PrefixLength)> SubtractSingleRange(
        (BigInteger Address, int PrefixLength) sourceCidr,
        (BigInteger Address, int PrefixLength) excludedCidr,
        int totalBits)
    {
        if (!Contains(sourceCidr, excludedCidr, totalBits))
        {
            yield return sourceCidr;
            yield break;
        }

        // Containment plus an equal prefix means an equal masked address, so the recursion ends by
        // the exclusion's prefix length at the latest.
        if (sourceCidr.Address == excludedCidr.Address && sourceCidr.PrefixLength == excludedCidr.PrefixLength)
        {
            yield break;
        }

        (BigInteger Address, int PrefixLength) leftCidr = (sourceCidr.Address, sourceCidr.PrefixLength + 1);
        BigInteger childNetworkSize = BigInteger.One << (totalBits - leftCidr.PrefixLength);
        (BigInteger Address, int PrefixLength) rightCidr = (sourceCidr.Address + childNetworkSize, sourceCidr.PrefixLength + 1);

        foreach ((BigInteger Address, int PrefixLength) result in SubtractSingleRange(leftCidr, excludedCidr, totalBits))
        {
            yield return result;
        }

        foreach ((BigInteger Address, int PrefixLength) result in SubtractSingleRange(rightCidr, excludedCidr, totalBits))
        {
            yield return result;
        }
    }

    private static bool Contains(
        (BigInteger Address, int PrefixLength) sourceCidr,
        (BigInteger Address, int PrefixLength) targetCidr,
        int totalBits)
    {
        if (sourceCidr.PrefixLength > targetCidr.PrefixLength)
        {
            return false;
        }

        BigInteger mask = CreateMask(totalBits, sourceCidr.PrefixLength);
        return (targetCidr.Address & mask) == sourceCidr.Address;
    }

    private static (BigInteger Address, int PrefixLength) ParseCidr(string cidr)
    {
        string[] parts = cidr.Split('/');
        IPAddress ipAddress = IPAddress.Parse(parts[0]);
        int prefixLength = int.Parse(parts[1]);
        int totalBits = ipAddress.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        BigInteger normalizedAddress = ToBigInteger(ipAddress) & CreateMask(totalBits, prefixLength);

        return (normalizedAddress, prefixLength);
    }

    /// <summary>
    /// Four bytes for IPv4; the IPv6 formatter below uses sixteen.
    /// </summary>
    private static string FormatIpv4Cidr((BigInteger Address, int PrefixLength) cidr)
    {
        return $"{ToIPAddress(cidr.Address, 4)}/{cidr.PrefixLength}";
    }

    private static string FormatIpv6Cidr((BigInteger Address, int PrefixLength) cidr)
    {
        return $"{ToIPAddress(cidr.Address, 16)}/{cidr.PrefixLength}";
    }

    private static BigInteger ToBigInteger(IPAddress address)
    {
        return new BigInteger([.. Enumerable.Reverse(address.GetAddressBytes()), (byte)0]);
    }

    private static IPAddress ToIPAddress(BigInteger value, int byteCount)
    {
        byte[] bytes = value.ToByteArray();
        Array.Resize(ref bytes, byteCount);
        Array.Reverse(bytes);
        return new IPAddress(bytes);
    }

    /// <summary>
    /// Builds a mask with the top prefixLength bits set within totalBits: for 32 and 24, all ones
    /// 0xFFFFFFFF XOR host mask 0xFF gives 0xFFFFFF00. A prefix of 0 or less gives zero, so every
    /// address masks to 0 and a /0 contains everything.
    /// </summary>
    private static BigInteger CreateMask(int totalBits, int prefixLength)
    {
        if (prefixLength <= 0)
        {
            return BigInteger.Zero;
        }

        int hostBits = totalBits - prefixLength;
        BigInteger allOnes = (BigInteger.One << totalBits) - BigInteger.One;
        BigInteger hostMask = (BigInteger.One << hostBits) - BigInteger.One;

        return allOnes ^ hostMask;
    }

    private static int MaskToPrefixLength(string mask)
    {
        return IPAddress.Parse(mask)
            .GetAddressBytes()
            .Sum(b => Convert.ToString(b, 2).Count(bit => bit == '1'));
    }
}
