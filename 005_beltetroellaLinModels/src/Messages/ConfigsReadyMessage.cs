/*
 * Signals whether configurations are ready, as IsReady says.
 */
namespace beltetro.ellaLin.Models.Messages;

public class ConfigsReadyMessage
{
    public ConfigsReadyMessage(bool isReady)
    {
        IsReady = isReady;
    }

    public bool IsReady { get; }
}
