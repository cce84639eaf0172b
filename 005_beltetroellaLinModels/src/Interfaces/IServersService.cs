using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// The server list, the selected server and the optimal one.
/// </summary>
public interface IServersService
{
   Server.Server? CurrentServer { get; }
   bool IsFullyLoaded { get; }
   bool IsOptimal { get; }
   bool IsReady { get; }
   DateTime LastUpdatedServerListDateTime { get; }
   List<CountryServer> ServersSource { get; }
   List<CountryServer> SupportedServers { get; }

   Server.Server? GetCurrentOptimalServer();
   Server.Server? GetCurrentServer();
   string? GetCurrentServerName(Server.Server? server = null);
   Server.Server? GetServerForAutoConnect();
   void KeepOptimalServer(Server.Server connectedServer);
   void RefreshOptimalServer();
   Task RefreshServerStatusesAsync(CancellationToken cancellationToken = default);
   Task RefreshServersAsync();
   Task RefreshServersAsync(CancellationToken cancellationToken);
   void SelectAutoConnectServer(Server.Server server);
   void SelectServer(Server.Server server, bool isOptimal = false, bool isNotify = true);
}
