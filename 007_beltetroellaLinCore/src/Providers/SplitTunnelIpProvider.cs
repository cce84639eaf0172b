/*
 * Keeps a user list of split-tunnel IP addresses in settings and rewrites VPN configuration text
 * so that local LAN ranges bypass the tunnel. Reads parse the stored JSON, or a delimited
 * fallback, into canonical, deduplicated, sorted addresses. Saves write that JSON back and
 * broadcast a ChangeSettingsMessage. ApplyToXrayConfig reorders the outbounds and installs ordered
 * routing rules from BuildXrayRoutingRules, and ApplyWireGuardBypassConfig rewrites the AllowedIPs
 * lines. The range math works on (BigInteger network, prefix) pairs: SubtractRange halves a CIDR
 * recursively until an excluded block falls out.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Settings;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace beltetro.ellaLin.Core.Providers;

public class SplitTunnelIpProvider
{
    /// <summary>
    /// These tags must match the outbound tags that ApplyToXrayConfig writes, because the routing
    /// rules refer to outbounds only by tag.
    /// </summary>
    private const string DirectOutboundTag = "direct";
    private const string ProxyOutboundTag = "proxy";
    /// <summary>
    /// No outbound is created with this tag here; rules send port 53 to it only after
    /// ResolveDnsInboundTag has found an existing outbound tagged with it.
    /// </summary>
    private const string DnsOutboundTag = "dns-out";
    /// <summary>
    /// In Xray, IPIfNonMatch resolves a domain to an IP when no domain rule matches and then tries
    /// the IP rules, so the LAN "ip" rules also apply to hostnames.
    /// </summary>
    private const string XrayDomainStrategy = "IPIfNonMatch";
    /// <summary>
    /// Both lists start empty and are read-only, so while they stay empty BuildXrayRoutingRules
    /// emits no domain rules from them.
    /// </summary>
    internal static readonly IReadOnlyList<string> TestTunnelDomains = new List<string>();
    internal static readonly IReadOnlyList<string> TestBypassDomains = new List<string>();
    internal static readonly IReadOnlyList<string> LocalLanIpv4Cidrs =
        VpnBypassProvider.LocalLanRoutes
            .Select(route => $"{route.NetworkAddress}/{MaskToPrefixLength(route.Mask)}")
            .ToList();
    /// <summary>
    /// Lazy runs ComputeTunnelIpv4Cidrs once, on first use, and its default mode lets only one
    /// thread run the computation.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> WireGuardBypassCidrsLazy =
        new(ComputeTunnelIpv4Cidrs);
    /// <summary>
    /// With Multiline, "." stops at "\n", so the group captures the rest of one line, including any
    /// trailing "\r"; TrimEntries in the split removes it.
    /// </summary>
    private const string AllowedIpsPattern = @"AllowedIPs\s*=\s*(.+)";
    /// <summary>
    /// Shared by both return paths of ApplyToXrayConfig, so the returned text is always
    /// re-serialized with indentation, even when no routing is added.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
    private static IReadOnlyList<string> WireGuardBypassIpv4Cidrs => WireGuardBypassCidrsLazy.Value;
    private readonly ILogger _logger = ServiceLocator.Logger;

    private static IReadOnlyList<string> ComputeTunnelIpv4Cidrs()
    {
        var tunnelRanges = new List<(BigInteger Network, int PrefixLength)>
        {
            (BigInteger.Zero, 0)
        };

        foreach (var lanCidr in LocalLanIpv4Cidrs)
        {
            tunnelRanges = SubtractRange(tunnelRanges, ParseCidr(lanCidr), totalBits: 32);
        }

        return tunnelRanges
            .Select(FormatIpv4Cidr)
            .ToList();
    }

    /// <summary>
    /// Settings are read and parsed on every call, with no cache; a missing setting defaults to an
    /// empty string and yields an empty list.
    /// </summary>
    public IReadOnlyList<string> GetIpAddresses()
    {
        var rawValue = SettingsProvider.Instance.GetSetting("SplitTunnelIpAddressesJson", string.Empty);
        var ipAddresses = ParseIpAddresses(rawValue);

        return NormalizeIpAddresses(ipAddresses);
    }

    /// <summary>
    /// Every stored address becomes a host route, /32 for IPv4 and /128 for IPv6; ToCidr can parse
    /// them because GetIpAddresses returns only canonical addresses.
    /// </summary>
    public IReadOnlyList<string> GetIpCidrs()
    {
        return GetIpAddresses()
            .Select(ToCidr)
            .ToList();
    }

    public bool GetIncludeMode()
    {
        return SettingsProvider.Instance.GetSetting("SplitTunnelIpIncludeMode", false);
    }

    public bool HasIpAddresses()
    {
        return GetIpAddresses().Count > 0;
    }

    /// <summary>
    /// The input is normalized first, so invalid entries are dropped and the saved JSON is the same
    /// sorted, deduplicated list that GetIpAddresses would return. The message carries the key and
    /// the serialized text.
    /// </summary>
    public void SaveIpAddresses(IEnumerable<string> ipAddresses)
    {
        var normalizedIps = NormalizeIpAddresses(ipAddresses);

        var serializedIps = JsonSerializer.Serialize(normalizedIps);
        SettingsProvider.Instance.SetSetting("SplitTunnelIpAddressesJson", serializedIps, false);
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SplitTunnelIpAddressesJson", serializedIps));
        _logger.LogInformation($"Saved {normalizedIps.Count} split-tunneling IP address(es).");
    }

    public void SaveIncludeMode(bool includeMode)
    {
        SettingsProvider.Instance.SetSetting("SplitTunnelIpIncludeMode", includeMode, false);
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("SplitTunnelIpIncludeMode", includeMode));
        _logger.LogInformation("Saved split-tunneling IP mode: " + (includeMode ? "include" : "exclude") + ".");
    }

    /// <summary>
    /// Comparison uses the canonical form, so "2001:DB8::1" and "2001:db8::1" count as the same
    /// address. Returns false for unparsable input or an address already present, and saves only
    /// when the set changed.
    /// </summary>
    public bool TryAddIpAddress(string ipAddress)
    {
        if (!TryNormalizeIpAddress(ipAddress, out var normalizedIpAddress)) return false;

        var currentIps = GetIpAddresses().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var isAdded = currentIps.Add(normalizedIpAddress);
        if (isAdded) SaveIpAddresses(currentIps);
        return isAdded;
    }

    /// <summary>
    /// Mirrors TryAddIpAddress: the input is canonicalized before removal, and settings are
    /// rewritten only when something was removed.
    /// </summary>
    public bool RemoveIpAddress(string ipAddress)
    {
        if (!TryNormalizeIpAddress(ipAddress, out var normalizedIpAddress)) return false;

        var currentIps = GetIpAddresses().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var isRemoved = currentIps.Remove(normalizedIpAddress);
        if (isRemoved) SaveIpAddresses(currentIps);
        return isRemoved;
    }

    public void ClearIpAddresses()
    {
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

    /// <summary>
    /// JsonNode.Parse throws on malformed JSON; input that is not an object, or that has no usable
    /// first outbound, is returned as given. The first outbound is treated as the proxy and is
    /// placed first in the rebuilt list, because Xray sends traffic that matches no rule to the
    /// first outbound.
    /// </summary>
    public string ApplyToXrayConfig(string config, IEnumerable<string>? additionalIpAddresses = null)
    {
        var localNetworkEnabled = SettingsProvider.Instance.GetSetting("LocalNetworkEnabled", true);
        var forcedTunnelCidrs = BuildForcedTunnelCidrs(additionalIpAddresses);
        var configNode = JsonNode.Parse(config) as JsonObject;
        if (configNode is null) return config;

        var outbounds = configNode["outbounds"] as JsonArray;
        if (outbounds is null || outbounds.Count == 0) return config;

        var proxyOutbound = outbounds[0] as JsonObject;
        if (proxyOutbound is null) return config;

        // A missing tag is filled with "proxy" so that the routing rules have a tag to target; an
        // existing tag is kept.
        proxyOutbound["tag"] = proxyOutbound["tag"]?.GetValue<string>() ?? ProxyOutboundTag;
        var proxyOutboundTag = proxyOutbound["tag"]?.GetValue<string>() ?? ProxyOutboundTag;
        // An existing "direct" outbound is reused as a clone; if there is none, a plain freedom
        // outbound is created with that tag.
        var directOutbound = outbounds.OfType<JsonObject>()
            .FirstOrDefault(outbound => string.Equals(outbound["tag"]?.GetValue<string>(), DirectOutboundTag, StringComparison.Ordinal))
            ?.DeepClone() as JsonObject
            ?? new JsonObject
            {
                ["protocol"] = "freedom",
                ["tag"] = DirectOutboundTag
            };

        // Nodes are deep-cloned because a System.Text.Json node can belong to only one parent, and
        // adding the originals to a new array would throw.
        var tunnelOutbounds = new JsonArray
        {
            proxyOutbound.DeepClone() as JsonObject ?? new JsonObject()
        };

        // The direct outbound is kept only when some rule can route to it: the LAN rule or the
        // bypass-domain rule. Otherwise it is dropped.
        if (localNetworkEnabled || TestBypassDomains.Count > 0)
        {
            tunnelOutbounds.Add(directOutbound);
        }

        // The remaining outbounds keep their order after proxy and direct; any outbound tagged
        // "direct" is skipped because its clone is already in place.
        foreach (var outbound in outbounds.OfType<JsonObject>().Skip(1))
        {
            if (string.Equals(outbound["tag"]?.GetValue<string>(), DirectOutboundTag, StringComparison.Ordinal))
            {
                continue;
            }

            tunnelOutbounds.Add(outbound.DeepClone());
        }

        configNode["outbounds"] = tunnelOutbounds;

        var rules = BuildXrayRoutingRules(
            localNetworkEnabled,
            proxyOutboundTag,
            forcedTunnelCidrs,
            TestTunnelDomains,
            TestBypassDomains,
            ResolveDnsInboundTag(configNode, tunnelOutbounds));
        // With no rules, any existing routing section is removed, so all traffic goes to the proxy
        // outbound.
        if (rules.Count == 0)
        {
            configNode.Remove("routing");
            return configNode.ToJsonString(JsonOptions);
        }

        configNode["routing"] = new JsonObject
        {
            ["domainStrategy"] = XrayDomainStrategy,
            ["rules"] = rules
        };

        _logger.LogInformation(localNetworkEnabled
            ? $"Applied Xray LAN bypass with {forcedTunnelCidrs.Count} forced VPN host route(s)."
            : "Applied Xray full-tunnel routing with no LAN bypass routes.");

        return configNode.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Returns the dns section's tag only when an outbound tagged "dns-out" exists, the servers
    /// array is non-empty, every server is a plain-string public IPv4 address, and the tag is not
    /// blank; otherwise it returns null and no DNS rules are built.
    /// </summary>
    private static string? ResolveDnsInboundTag(JsonObject configNode, JsonArray outbounds)
    {
        var hasDnsOutbound = outbounds.OfType<JsonObject>().Any(outbound =>
            string.Equals(outbound["tag"]?.GetValue<string>(), DnsOutboundTag, StringComparison.Ordinal));
        var dns = configNode["dns"] as JsonObject;
        var tag = dns?["tag"]?.GetValue<string>();
        var hasDirectResolverOnly = dns?["servers"] is JsonArray
        {
            Count: > 0
        } dnsServers
            && dnsServers.All(IsPublicIpv4Resolver);

        return hasDnsOutbound && hasDirectResolverOnly && !string.IsNullOrWhiteSpace(tag) ? tag : null;
    }

    private static bool IsPublicIpv4Resolver(JsonNode? server)
    {
        if (server is not JsonValue value
            || !value.TryGetValue<string>(out var address)
            || !IPAddress.TryParse(address, out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var b = ip.GetAddressBytes();
        return !(
            b[0] == 0 ||
            b[0] == 10 ||
            b[0] == 127 ||
            (b[0] == 100 && b[1] >= 64 && b[1] <= 127) ||
            (b[0] == 169 && b[1] == 254) ||
            (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
            (b[0] == 192 && b[1] == 168) ||
            b[0] >= 224);
    }

    /// <summary>
    /// Xray checks rules top to bottom and stops at the first match, so the order below sets
    /// priority. Forced host routes come first, then DNS handling, then bypass domains, then tunnel
    /// domains, and last the LAN ranges. Each input list is stripped of blanks and case-insensitive
    /// duplicates, and a null list counts as empty.
    /// </summary>
    internal static JsonArray BuildXrayRoutingRules(
        bool localNetworkEnabled,
        string proxyOutboundTag,
        IEnumerable<string> forcedTunnelCidrs,
        IEnumerable<string>? tunnelDomains = null,
        IEnumerable<string>? bypassDomains = null,
        string? dnsInboundTag = null)
    {
        var normalizedForcedTunnelCidrs = forcedTunnelCidrs?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
        var normalizedBypassDomains = bypassDomains?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
        var normalizedTunnelDomains = tunnelDomains?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
        var rules = new JsonArray();
        if (normalizedForcedTunnelCidrs.Count > 0)
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["ip"] = new JsonArray([.. normalizedForcedTunnelCidrs.Select(ip => (JsonNode)ip)]),
                ["outboundTag"] = proxyOutboundTag
            });
        }

        // Queries from the DNS module's inbound tag go through the proxy, and other port 53
        // traffic goes to the dns-out outbound.
        if (!string.IsNullOrWhiteSpace(dnsInboundTag))
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["inboundTag"] = new JsonArray((JsonNode)dnsInboundTag),
                ["outboundTag"] = proxyOutboundTag
            });
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["port"] = 53,
                ["network"] = "tcp,udp",
                ["outboundTag"] = DnsOutboundTag
            });
        }

        if (normalizedBypassDomains.Count > 0)
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["domain"] = new JsonArray([.. normalizedBypassDomains.Select(domain => (JsonNode)domain)]),
                ["outboundTag"] = DirectOutboundTag
            });
        }

        if (normalizedTunnelDomains.Count > 0)
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["domain"] = new JsonArray([.. normalizedTunnelDomains.Select(domain => (JsonNode)domain)]),
                ["outboundTag"] = proxyOutboundTag
            });
        }

        if (localNetworkEnabled)
        {
            var directRanges = LocalLanIpv4Cidrs
                .Select(ParseCidr)
                .ToList();

            foreach (var forcedCidr in normalizedForcedTunnelCidrs)
            {
                directRanges = SubtractRange(directRanges, ParseCidr(forcedCidr), totalBits: 32);
            }

            if (directRanges.Count > 0)
            {
                var directIpv4Ranges = directRanges
                    .Select(FormatIpv4Cidr)
                    .ToList();

                rules.Add(new JsonObject
                {
                    ["type"] = "field",
                    ["ip"] = new JsonArray([.. directIpv4Ranges.Select(ip => (JsonNode)ip)]),
                    ["outboundTag"] = DirectOutboundTag
                });
            }
        }

        return rules;
    }

    public string ApplyWireGuardBypassConfig(string config)
    {
        var allowedIpsMatch = Regex.Match(config, AllowedIpsPattern, RegexOptions.Multiline);
        var serverAllowedIps = allowedIpsMatch.Groups[1].Value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(cidr => cidr is not "0.0.0.0/0")
            .ToList();
        var allowedIps = BuildWireGuardAllowedIps(serverAllowedIps, BuildForcedTunnelCidrs());

        var result = Regex.Replace(
            config,
            AllowedIpsPattern,
            $"AllowedIPs = {string.Join(", ", allowedIps)}",
            RegexOptions.Multiline);

        _logger.LogInformation(serverAllowedIps.Count > 0
            ? $"Modified WireGuard AllowedIPs to exclude LAN ranges; preserved {serverAllowedIps.Count} server-specific route(s): {string.Join(", ", serverAllowedIps)}."
            : "Modified WireGuard AllowedIPs to exclude LAN ranges.");
        return result;
    }

    public string ApplyWireGuardLocalBlockConfig(string config)
    {
        return config;
    }

    /// <summary>
    /// The result lists the LAN-excluding IPv4 blocks first, then the server entries, then the
    /// forced host routes. Distinct keeps the first copy of each exact string; overlapping ranges
    /// are not merged.
    /// </summary>
    internal static IReadOnlyList<string> BuildWireGuardAllowedIps(
        IEnumerable<string>? serverAllowedIps,
        IEnumerable<string>? forcedTunnelCidrs)
    {
        return [.. WireGuardBypassIpv4Cidrs
            .Concat(serverAllowedIps ?? [])
            .Concat(forcedTunnelCidrs ?? [])
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// A non-empty JSON string array is preferred. Invalid JSON, non-string elements, "null" or
    /// "[]" fall through to splitting on comma, semicolon, CR and LF. "[]" thus becomes a single
    /// "[]" entry, which later fails normalization and is dropped.
    /// </summary>
    private static IReadOnlyList<string> ParseIpAddresses(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return [];
        }

        try
        {
            var deserialized = JsonSerializer.Deserialize<List<string>>(rawValue);
            if (deserialized is { Count: > 0 })
            {
                return deserialized;
            }
        }
        catch (JsonException)
        {
        }

        return rawValue.Split([',', ';', '\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private static IReadOnlyList<string> NormalizeIpAddresses(IEnumerable<string> ipAddresses)
    {
        var uniqueIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (ipAddresses is null)
        {
            return [.. uniqueIps];
        }

        foreach (var ipAddress in ipAddresses)
        {
            if (!TryNormalizeIpAddress(ipAddress, out var normalizedIpAddress))
            {
                continue;
            }

            uniqueIps.Add(normalizedIpAddress);
        }

        return [.. uniqueIps.OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// The canonical form is whatever IPAddress.ToString produces, so equal addresses written
    /// differently, such as IPv6 in different letter case, collapse to one string.
    /// </summary>
    private static bool TryNormalizeIpAddress(string? ipAddress, out string normalizedIpAddress)
    {
        normalizedIpAddress = string.Empty;

        if (!IPAddress.TryParse(ipAddress, out var parsedAddress))
        {
            return false;
        }

        normalizedIpAddress = parsedAddress.ToString();
        return true;
    }

    /// <summary>
    /// IPAddress.Parse throws on invalid text, so callers pass only addresses that have already
    /// been normalized or validated.
    /// </summary>
    private static string ToCidr(string ipAddress)
    {
        return IPAddress.Parse(ipAddress).AddressFamily == AddressFamily.InterNetworkV6
            ? $"{ipAddress}/128"
            : $"{ipAddress}/32";
    }

    /// <summary>
    /// Combines the bypass provider's routes with the extra addresses and passes them, with VpnCp,
    /// to GetForcedTunnelIpv4Hosts; each returned host becomes a /32 or /128 route.
    /// </summary>
    private List<string> BuildForcedTunnelCidrs(IEnumerable<string>? additionalIpAddresses = null)
    {
        var bypassProvider = ProviderLocator.VpnBypassProvider;
        var forcedTunnelHosts = VpnBypassProvider.GetForcedTunnelIpv4Hosts(
            bypassProvider.VpnCp,
            bypassProvider.Routes.Concat(additionalIpAddresses ?? []));
        return forcedTunnelHosts
            .Select(ToCidr)
            .ToList();
    }

    /// <summary>
    /// For IPv4, each host is subtracted from the LAN-excluding blocks; for IPv6, each host is
    /// subtracted from ::/0. The result lists IPv4 first, then IPv6.
    /// </summary>
    private IReadOnlyList<string> BuildWireGuardExcludedAllowedIps(IReadOnlyList<string> ipAddresses)
    {
        // Start with the IPv4 tunnel ranges that leave out the LAN
        var excludedRanges = WireGuardBypassIpv4Cidrs.Select(ParseCidr).ToList();

        // Exclude centralized override IPv4 hosts
        foreach (var ip in ipAddresses.Where(ip => IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetwork))
        {
            // Each subtracted /32 splits the block that holds it into pieces, one for every prefix
            // length between that block's prefix and 32.
            excludedRanges = SubtractRange(excludedRanges, ParseCidr(ToCidr(ip)), totalBits: 32);
        }

        // Removing one IPv6 host from ::/0 leaves 128 blocks, /1 through /128.
        var excludedIpv6Cidrs = ipAddresses
            .Where(ip => IPAddress.Parse(ip).AddressFamily == AddressFamily.InterNetworkV6)
            .Select(ip => ParseCidr(ToCidr(ip)))
            .ToList();

        // Start with full IPv6 range and subtract excluded ranges
        var ipv6Ranges = new List<(BigInteger Network, int PrefixLength)>
        {
            (BigInteger.Zero, 0)
        };

        foreach (var cidr in excludedIpv6Cidrs)
        {
            ipv6Ranges = SubtractRange(ipv6Ranges, cidr, totalBits: 128);
        }

        if (excludedIpv6Cidrs.Count > 0)
        {
            _logger.LogInformation($"Applied {excludedIpv6Cidrs.Count} IPv6 exclude route(s) to WireGuard config.");
        }

        return [.. excludedRanges.Select(FormatIpv4Cidr),
                .. ipv6Ranges.Select(FormatIpv6Cidr)];
    }

    // ── IP range subtraction utilities ──────────────────────────────────────

    private static List<(BigInteger Network, int PrefixLength)> SubtractRange(
    IEnumerable<(BigInteger Network, int PrefixLength)> sourceCidrs,
    (BigInteger Network, int PrefixLength) excludedCidr,
    int totalBits)
    {
        // Each source is handled on its own and the pieces are concatenated in source order; the
        // result is not merged or sorted.
        var result = new List<(BigInteger Network, int PrefixLength)>();

        foreach (var source in sourceCidrs)
        {
            result.AddRange(SubtractSingleRange(source, excludedCidr, totalBits));
        }

        return result;
    }

    private static IEnumerable<(BigInteger Network, int PrefixLength)> SubtractSingleRange(
        (BigInteger Network, int PrefixLength) sourceCidr,
        (BigInteger Network, int PrefixLength) excludedCidr,
        int totalBits)
    {
        // CIDR blocks are either nested or disjoint. When source does not contain the excluded
        // block, source is returned whole.
        if (!Contains(sourceCidr, excludedCidr, totalBits))
        {
            // Excluded range is not inside the source — keep source as-is
            return [sourceCidr];
        }

        if (sourceCidr.Network == excludedCidr.Network &&
            sourceCidr.PrefixLength == excludedCidr.PrefixLength)
        {
            return [];
        }

        // Split source into two halves and process each recursively
        var nextPrefix = sourceCidr.PrefixLength + 1;
        // For a /8 source in IPv4, nextPrefix is 9 and halfSize is 2^23, so the halves start at
        // the network and at network + 2^23.
        var halfSize = BigInteger.One << (totalBits - nextPrefix);

        var firstHalf = (sourceCidr.Network, nextPrefix);
        var secondHalf = (sourceCidr.Network + halfSize, nextPrefix);

        return
        [
            .. SubtractSingleRange(firstHalf, excludedCidr, totalBits),
            .. SubtractSingleRange(secondHalf, excludedCidr, totalBits)
        ];
    }

    private static bool Contains(
        (BigInteger Network, int PrefixLength) sourceCidr,
        (BigInteger Network, int PrefixLength) targetCidr,
        int totalBits)
    {
        if (sourceCidr.PrefixLength > targetCidr.PrefixLength)
        {
            return false;
        }

        var mask = CreateMask(totalBits, sourceCidr.PrefixLength);
        var targetNetwork = targetCidr.Network & mask;

        return targetNetwork == sourceCidr.Network;
    }

    private static (BigInteger Network, int PrefixLength) ParseCidr(string cidr)
    {
        var parts = cidr.Split('/');
        var ip = IPAddress.Parse(parts[0]);
        var prefix = int.Parse(parts[1]);
        var totalBits = ip.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;

        // Mask the network address to ensure it's properly aligned
        var mask = CreateMask(totalBits, prefix);
        var network = ToBigInteger(ip) & mask;

        return (network, prefix);
    }

    private static string FormatIpv4Cidr((BigInteger Network, int PrefixLength) cidr)
    {
        return $"{ToIPAddress(cidr.Network, 4)}/{cidr.PrefixLength}";
    }

    private static string FormatIpv6Cidr((BigInteger Network, int PrefixLength) cidr)
    {
        return $"{ToIPAddress(cidr.Network, 16)}/{cidr.PrefixLength}";
    }

    /// <summary>
    /// GetAddressBytes is big-endian, while the BigInteger constructor reads little-endian two's
    /// complement. Reversing fixes the byte order, and a trailing zero byte keeps addresses such as
    /// 192.x from reading as negative.
    /// </summary>
    private static BigInteger ToBigInteger(IPAddress address)
    {
        // Prepend 0x00 to ensure unsigned interpretation
        var bytes = Enumerable.Reverse(address.GetAddressBytes()).Concat([(byte)0]).ToArray();
        return new BigInteger(bytes);
    }

    private static IPAddress ToIPAddress(BigInteger value, int byteCount)
    {
        var bytes = value.ToByteArray();
        Array.Resize(ref bytes, byteCount);
        Array.Reverse(bytes);
        return new IPAddress(bytes);
    }

    /// <summary>
    /// A prefix of 0 yields a zero mask, so every address masks to 0 and falls inside a /0 block.
    /// </summary>
    private static BigInteger CreateMask(int totalBits, int prefixLength)
    {
        if (prefixLength <= 0)
            return BigInteger.Zero;

        // Build mask: all-ones shifted into position, with host bits cleared
        var hostBits = totalBits - prefixLength;
        // For totalBits 32 and prefix 24: allOnes is 0xFFFFFFFF, hostMask is 0xFF, and the XOR
        // gives 0xFFFFFF00.
        var allOnes = (BigInteger.One << totalBits) - 1;
        var hostMask = (BigInteger.One << hostBits) - 1;

        return allOnes ^ hostMask;
    }

    private static int MaskToPrefixLength(string mask)
    {
        return IPAddress.Parse(mask)
            .GetAddressBytes()
            .Sum(b => Convert.ToString(b, 2).Count(bit => bit == '1'));
    }
}
