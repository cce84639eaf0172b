/*
 * Carries the new VPN state for display, fixed at construction.
 */
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Models.Messages;

public class DisplayedVpnStateChangedMessage(VpnState newState)
{
    public VpnState NewState { get; } = newState;
}
