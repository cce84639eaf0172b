/*
 * One onboarding step: an image key plus Russian and English text, each defaulting to an empty
 * string.
 */
namespace beltetro.ellaLin.Infrastructure.Models;

public class OnboardingStep
{
    public string ImageKey { get; set; } = "";
    public string TextRu { get; set; } = "";
    public string TextEn { get; set; } = "";
}
