/*
 * Carries the new network identifier after it changes.
 */
namespace beltetro.ellaLin.Models.Messages;

public class NetworkIdentifierChangedMessage
{
    public NetworkIdentifierChangedMessage(string newNetworkId)
    {
        NewNetworkId = newNetworkId;
    }

    public string NewNetworkId { get; }
}
