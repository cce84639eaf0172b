/*
 * Carries the new speed test state to subscribers when it changes.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class SpeedTestStateChangedMessage
{
    public SpeedTestStateChangedMessage(SpeedtestState speedTestState)
    {
        SpeedTestState = speedTestState;
    }

    public SpeedtestState SpeedTestState { get; }
}
