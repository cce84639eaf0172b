/*
 * One onboarding page: an image resource key with Russian and English text, all empty by default.
 */
namespace beltetro.ellaLin.Models;

public class OnboardingStep
{
    public string ImageKey { get; set; } = "";
    public string TextRu { get; set; } = "";
    public string TextEn { get; set; } = "";
}
