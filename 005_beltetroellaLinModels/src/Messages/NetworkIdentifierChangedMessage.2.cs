/*
 * Carries the new network identifier string, fixed at construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class NetworkIdentifierChangedMessage(string newNetworkId)
{
    public string NewNetworkId { get; } = newNetworkId;
}
