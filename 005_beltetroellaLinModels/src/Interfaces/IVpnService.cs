using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Models.Interfaces;

/// <summary>
/// Connects to and disconnects from a server over the selected protocol, and reports the state.
/// </summary>
public interface IVpnService : IDisposable
{
   event EventHandler<BytesResponseEventArgs> BytesReceived;
   event EventHandler<VpnState> StateReceived;

   VpnProtocol? CurrentProtocol { get; }
   Server.Server CurrentServer { get; }
   VpnState CurrentState { get; }
   VpnState DisplayedVpnState { get; }
   bool IsChangingServer { get; set; }
   bool IsConnectionBroken { get; set; }
   bool IsSessionActive { get; }
   long OperationSequence { get; }
   bool ShouldSuppressConnectErrors { get; }

   Task ConnectAsync(Server.Server? server = null);
   void Disconnect();
   void DisconnectByUser();
}
