namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of the list of IP addresses to change to.
/// </summary>
public enum IpListState
{
   None,
   Show,
   UpdatingIpAddress
}
