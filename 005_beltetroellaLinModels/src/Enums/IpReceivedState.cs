namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of the IP address lookup. None means no address was received. FromServer stands for the
/// same value as Received: the address that the server reported.
/// </summary>
public enum IpReceivedState
{
   None = 0,
   InProgress,
   Received,

   FromServer = Received
}
