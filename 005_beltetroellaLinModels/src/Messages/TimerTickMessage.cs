namespace beltetro.ellaLin.Models.Messages;

/// <summary>
/// Sent every second; VpnConnectedTime is when the connection came up, MinValue while there is
/// none.
/// </summary>
public class TimerTickMessage(DateTimeOffset vpnConnectedTime)
{
   public DateTimeOffset VpnConnectedTime { get; } = vpnConnectedTime;
}
