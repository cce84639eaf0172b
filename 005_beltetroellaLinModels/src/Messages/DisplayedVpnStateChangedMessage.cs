/*
 * Carries the VPN state that the interface should now display.
 */
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Models.Messages;

public class DisplayedVpnStateChangedMessage
{
    public DisplayedVpnStateChangedMessage(VpnState newState)
    {
        NewState = newState;
    }

    public VpnState NewState { get; }
}
