/*
 * Carries the newly selected activation code to subscribers.
 */
namespace beltetro.ellaLin.Models.Messages;

public class SelectedCodeChangedMessage
{
    public SelectedCodeChangedMessage(ActivationCode newCode)
    {
        NewCode = newCode;
    }

    public ActivationCode NewCode { get; }
}
