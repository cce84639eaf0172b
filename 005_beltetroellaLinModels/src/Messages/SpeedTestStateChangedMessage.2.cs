/*
 * Carries the new speed test state, fixed at construction.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class SpeedTestStateChangedMessage(SpeedtestState speedTestState)
{
    public SpeedtestState SpeedTestState { get; } = speedTestState;
}
