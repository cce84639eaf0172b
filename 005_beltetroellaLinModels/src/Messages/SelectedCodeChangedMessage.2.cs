/*
 * Carries the newly selected activation code, fixed at construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class SelectedCodeChangedMessage(ActivationCode newCode)
{
    public ActivationCode NewCode { get; } = newCode;
}
