/*
 * Empty marker message sent when onboarding is skipped; it has no data.
 */
namespace beltetro.ellaLin.Models.Messages;

public class OnboardingSkippedMessage
{
    public OnboardingSkippedMessage()
    {
    }
}
