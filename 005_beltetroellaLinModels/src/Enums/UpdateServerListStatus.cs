namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of a server list update asked for on the settings page.
/// </summary>
public enum UpdateServerListStatus
{
   None,
   Pending,
   Updating,
   Updated
}
