using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// The raw state of the VPN client and the protocol it runs, null while none was chosen.
/// </summary>
public class VpnStateChangedMessage(VpnState newState, VpnProtocol? vpnProtocol)
{
   public VpnState NewState { get; } = newState;
   public VpnProtocol? VpnProtocol { get; } = vpnProtocol;
}
