namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Column by which the speed test results are sorted.
/// </summary>
public enum SpeedtestSortType
{
   Default,
   Location,
   MinMs,
   AvgMs,
   MaxMs,
   Download
}
