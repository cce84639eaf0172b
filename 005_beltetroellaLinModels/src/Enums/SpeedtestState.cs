namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// State of the speed test queue.
/// </summary>
public enum SpeedtestState
{
   Ready,
   Queued,
   Paused
}
