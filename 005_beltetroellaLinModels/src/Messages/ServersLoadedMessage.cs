/*
 * Delivers server lists grouped by country: all servers and the supported subset. It also carries
 * flags for full loading and for whether the lists were updated.
 */
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Models.Messages;

public class ServersLoadedMessage
{
    public ServersLoadedMessage(bool isFullyLoaded,
        List<CountryServer> servers,
        List<CountryServer> supportedServers,
        bool isUpdated)
    {
        IsFullyLoaded = isFullyLoaded;
        Servers = servers;
        SupportedServers = supportedServers;
        IsUpdated = isUpdated;
    }

    /// <summary>
    /// Writable after construction, unlike the other members.
    /// </summary>
    public bool IsFullyLoaded { get; set; }

    public List<CountryServer> Servers { get; }

    public List<CountryServer> SupportedServers { get; }

    public bool IsUpdated { get; }
}
