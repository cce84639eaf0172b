namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Whether the machine has a working network. The second names stand for the same values,
/// since the callers read one status under either name.
/// </summary>
public enum NetworkStatus
{
   Unavailable = 0,
   Available,

   Connected = Available,
   Enabled = Available,
   Online = Available
}
