namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of the IP address check dialog. The second names stand for the same values, since the
/// view model and the dialog read one state under either name.
/// </summary>
public enum CheckIpState
{
   None = 0,
   Checking,
   Succeeded,
   Failed,

   Check = Succeeded,
   Error = Failed
}
