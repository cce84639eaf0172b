using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Helpers;

/// <summary>
/// The program's own name lookups (HTTP connections, proxy and DNS server hosts). A failed lookup
/// gives an empty list; only the caller's cancellation throws. While the firewall blocks IPv6,
/// only IPv4 addresses are handed out. While the kill switch filters, only this process gets
/// through, so the Windows DNS Client service cannot look names up: the program then asks the
/// configured DNS server itself and keeps the answers for their TTL.
/// </summary>
public static class AppDnsResolver
{
    private const ushort TypeA = 1;
    private const ushort TypeAaaa = 28;
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(3);
    private static readonly ConcurrentDictionary<(string Host, bool BlockIpv6), (DnsAnswer Answer, DateTime Expires)> Cache = new();
    private static volatile bool _killSwitchFiltering;
    private static volatile bool _blockIpv6;

    /// <summary>
    /// The firewall lets only the program's own traffic through while the kill switch filters, so
    /// lookups then go straight to the DNS server; the IPv6 block limits what a lookup hands out.
    /// </summary>
    public static void SetFirewallState(bool killSwitchFiltering, bool blockIpv6)
    {
        _killSwitchFiltering = killSwitchFiltering;
        _blockIpv6 = blockIpv6;
    }

    /// <summary>
    /// The path to the DNS server changes with the tunnel, so the kept answers are dropped.
    /// </summary>
    public static void SetTunnelConnected(bool connected) => Cache.Clear();

    public static async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken = default)
    {
        DnsAnswer answer = await LookupAsync(host, cancellationToken).ConfigureAwait(false);
        return answer.Addresses;
    }

    internal static async Task<DnsAnswer> LookupAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out IPAddress? literal))
        {
            return new DnsAnswer(DnsResponseStatus.NoError, [literal], 0u);
        }

        try
        {
            if (_killSwitchFiltering)
            {
                return await QueryServerAsync(host, cancellationToken).ConfigureAwait(false);
            }

            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            if (_blockIpv6)
            {
                addresses = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            }

            return new DnsAnswer(DnsResponseStatus.NoError, addresses, 0u);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.HostNotFound)
        {
            return DnsAnswer.FromStatus(DnsResponseStatus.NameError);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return DnsAnswer.FromStatus(DnsResponseStatus.ServerFailure);
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException or IndexOutOfRangeException)
        {
            return DnsAnswer.FromStatus(DnsResponseStatus.ServerFailure);
        }
    }

    private static async Task<DnsAnswer> QueryServerAsync(string host, CancellationToken cancellationToken)
    {
        bool blockIpv6 = _blockIpv6;
        // localhost names never go to a DNS server (RFC 6761).
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        {
            return new DnsAnswer(DnsResponseStatus.NoError, blockIpv6 ? [IPAddress.Loopback] : [IPAddress.Loopback, IPAddress.IPv6Loopback], 0u);
        }

        if (Cache.TryGetValue((host, blockIpv6), out var kept) && kept.Expires > DateTime.UtcNow)
        {
            return kept.Answer;
        }

        string configured = ValidationHelper.GetEffectiveDnsServer(SettingsProvider.Instance.GetSetting<string>("DnsServer", null), "1.1.1.1");
        IPAddress server = IPAddress.TryParse(configured, out IPAddress? address)
            ? address
            : (await Dns.GetHostAddressesAsync(configured, cancellationToken).ConfigureAwait(false))[0];

        DnsAnswer answer = await QueryAsync(server, host, TypeA, cancellationToken).ConfigureAwait(false);
        if (answer.Status == DnsResponseStatus.NoError && !blockIpv6)
        {
            DnsAnswer v6 = await QueryAsync(server, host, TypeAaaa, cancellationToken).ConfigureAwait(false);
            if (v6.Addresses.Count > 0)
            {
                uint ttl = answer.Addresses.Count == 0 ? v6.TtlSeconds : Math.Min(answer.TtlSeconds, v6.TtlSeconds);
                answer = new DnsAnswer(DnsResponseStatus.NoError, [.. answer.Addresses, .. v6.Addresses], ttl);
            }
        }

        if (answer.TtlSeconds > 0)
        {
            Cache[(host, blockIpv6)] = (answer, DateTime.UtcNow.AddSeconds(answer.TtlSeconds));
        }

        return answer;
    }

    private static async Task<DnsAnswer> QueryAsync(IPAddress server, string host, ushort type, CancellationToken cancellationToken)
    {
        ushort id = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(QueryTimeout);
        using var socket = new UdpClient(server.AddressFamily);
        await socket.SendAsync(BuildQuery(id, host, type), new IPEndPoint(server, 53), timeout.Token).ConfigureAwait(false);
        UdpReceiveResult reply = await socket.ReceiveAsync(timeout.Token).ConfigureAwait(false);
        return ParseResponse(reply.Buffer, id);
    }

    /// <summary>
    /// A standard query with recursion desired, one question of the given type, class IN.
    /// </summary>
    internal static byte[] BuildQuery(ushort id, string host, ushort type)
    {
        var message = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (string label in host.TrimEnd('.').Split('.'))
        {
            byte[] bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length is 0 or > 63) throw new ArgumentException($"'{host}' is not a valid host name.", nameof(host));
            message.Add((byte)bytes.Length);
            message.AddRange(bytes);
        }

        message.AddRange([0, (byte)(type >> 8), (byte)type, 0, 1]);
        return message.ToArray();
    }

    /// <summary>
    /// Reads a reply: the rcode gives the status, A and AAAA records the addresses, and the least
    /// TTL of the answer records how long the answer may be kept. A cut-off reply throws.
    /// </summary>
    internal static DnsAnswer ParseResponse(byte[] reply, ushort id)
    {
        if (reply.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(reply) != id || (reply[2] & 0x80) == 0)
        {
            return DnsAnswer.FromStatus(DnsResponseStatus.ServerFailure);
        }

        switch (reply[3] & 0x0F)
        {
            case 0: break;
            case 3: return DnsAnswer.FromStatus(DnsResponseStatus.NameError);
            default: return DnsAnswer.FromStatus(DnsResponseStatus.ServerFailure);
        }

        int offset = 12;
        for (int i = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(4)); i > 0; i--)
        {
            offset = SkipName(reply, offset) + 4;
        }

        var addresses = new List<IPAddress>();
        uint ttl = uint.MaxValue;
        for (int i = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(6)); i > 0; i--)
        {
            offset = SkipName(reply, offset);
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(offset));
            ttl = Math.Min(ttl, BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(offset + 4)));
            int length = BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(offset + 8));
            offset += 10;
            if ((type == TypeA && length == 4) || (type == TypeAaaa && length == 16))
            {
                addresses.Add(new IPAddress(reply.AsSpan(offset, length)));
            }

            offset += length;
        }

        return new DnsAnswer(DnsResponseStatus.NoError, addresses, addresses.Count == 0 ? 0u : ttl);
    }

    private static int SkipName(byte[] reply, int offset)
    {
        while (reply[offset] != 0)
        {
            if ((reply[offset] & 0xC0) == 0xC0) return offset + 2;
            offset += reply[offset] + 1;
        }

        return offset + 1;
    }
}
