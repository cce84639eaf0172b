namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of one address in the list of IP addresses to change to.
/// </summary>
public enum IpSelectingState
{
   None,
   Processing,
   Selected
}
