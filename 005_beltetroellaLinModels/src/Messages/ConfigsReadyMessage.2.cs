/*
 * Carries whether configurations are ready as an immutable flag.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ConfigsReadyMessage(bool isReady)
{
    public bool IsReady { get; } = isReady;
}
