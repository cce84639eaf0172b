using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Core.Services
{
    public partial class ServersService
    {
        /// <summary>
        /// Picks the optimal server among the supported ones: the server the tunnel keeps in optimal
        /// mode, else the one with the highest priority (the first of equals). The result, null
        /// included, is announced.
        /// </summary>
        public void RefreshOptimalServer()
        {
            List<Server> candidates = SupportedServers.SelectMany(cs => cs.AvailableServers).ToList();

            _currentOptimalServer = GetKeptOptimalServer(candidates)
                ?? candidates.OrderByDescending(server => server.GetRandomPriority()).FirstOrDefault();

            WeakReferenceMessenger.Default.Send(new OptimalServerRefreshedMessage(_currentOptimalServer));
        }
    }
}
