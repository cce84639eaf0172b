using System.Net;
using System.Net.Sockets;
using beltetro.ellaLin.Core.Services;

namespace beltetro.ellaLin.Core.Helpers;

/// <summary>
/// The program's own name lookups (HTTP connections, proxy and DNS server hosts). A failed lookup
/// gives an empty list; only the caller's cancellation throws. While the firewall blocks IPv6,
/// only IPv4 addresses are handed out.
/// </summary>
public static class AppDnsResolver
{
    private static volatile bool _blockIpv6;

    /// <summary>
    /// The firewall lets the program's own traffic through, so only the IPv6 block changes what a
    /// lookup may hand out.
    /// </summary>
    public static void SetFirewallState(bool killSwitchFiltering, bool blockIpv6) => _blockIpv6 = blockIpv6;

    /// <summary>
    /// The system resolver moves to the tunnel's DNS servers by itself, so nothing is kept here.
    /// </summary>
    public static void SetTunnelConnected(bool connected)
    {
    }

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
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return DnsAnswer.FromStatus(DnsResponseStatus.ServerFailure);
        }
    }
}
