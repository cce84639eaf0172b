/*
 * Server group holding a bindable collection of ServerByRequest entries.
 */
using System.Collections.ObjectModel;

namespace beltetro.ellaLin.Models.Server;

public class AdditionalServers: BaseServer
{
   public ObservableCollection<ServerByRequest> Servers { get; set; } = [];
}
