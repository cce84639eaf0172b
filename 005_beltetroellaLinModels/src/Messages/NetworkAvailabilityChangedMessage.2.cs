/*
 * Carries the current network status value, fixed at construction.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NetworkAvailabilityChangedMessage(NetworkStatus networkStatus)
{
    public NetworkStatus NetworkStatus { get; } = networkStatus;
}
