/*
 * Carries all loaded country servers and the supported subset, plus flags for full loading and
 * update; IsFullyLoaded stays settable.
 */
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Models.Messages;

public class ServersLoadedMessage(bool isFullyLoaded,
List<CountryServer> servers,
List<CountryServer> supportedServers,
bool isUpdated)
{
    public bool IsFullyLoaded { get; set; } = isFullyLoaded;
    public List<CountryServer> Servers { get; } = servers;
    public List<CountryServer> SupportedServers { get; } = supportedServers;
    public bool IsUpdated { get; } = isUpdated;
}
