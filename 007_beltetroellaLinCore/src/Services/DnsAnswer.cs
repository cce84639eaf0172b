/*
 * Holds one DNS lookup result: its status, resolved addresses and TTL in seconds.
 */
using System.Net;

namespace beltetro.ellaLin.Core.Services;

internal readonly record struct DnsAnswer(
    DnsResponseStatus Status,
    IReadOnlyList<IPAddress> Addresses,
    uint TtlSeconds)
{
    /// <summary>
    /// Builds a status-only answer with no addresses and a zero TTL.
    /// </summary>
    public static DnsAnswer FromStatus(DnsResponseStatus status) => new DnsAnswer(
        status,
        Array.Empty<IPAddress>(),
        0u);
}
