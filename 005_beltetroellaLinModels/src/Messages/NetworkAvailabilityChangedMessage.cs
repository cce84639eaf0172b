/*
 * Carries the new network availability status to subscribers when it changes.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NetworkAvailabilityChangedMessage
{
    public NetworkAvailabilityChangedMessage(NetworkStatus networkStatus)
    {
        NetworkStatus = networkStatus;
    }

    public NetworkStatus NetworkStatus { get; }
}
