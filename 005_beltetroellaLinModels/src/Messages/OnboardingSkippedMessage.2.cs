/*
 * Empty signal type; its only content is the type itself.
 */
namespace beltetro.ellaLin.Models.Messages;

public class OnboardingSkippedMessage;
