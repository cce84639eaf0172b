/*
 * Server group whose list is an observable collection, so added and removed items notify bound
 * views.
 */
using System.Collections.ObjectModel;

namespace beltetro.ellaLin.Models.Server;

public class AdditionalServers : BaseServer
{
    public ObservableCollection<ServerByRequest> Servers { get; set; } = new ObservableCollection<ServerByRequest>();
}
