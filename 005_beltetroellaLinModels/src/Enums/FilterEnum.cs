namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Filter of the speed test list. The second names stand for the same values, since the view
/// model and the page read one filter under either name.
/// </summary>
public enum FilterEnum
{
   None = 0,
   Alphabetically,
   LowPing,
   HighDownloadSpeed,

   Country = Alphabetically,
   MinPing = LowPing,
   DownloadSpeed = HighDownloadSpeed
}
