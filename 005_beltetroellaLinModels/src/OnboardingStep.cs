/*
 * One onboarding screen: an image key plus Russian and English text.
 */
namespace beltetro.ellaLin.Models;

public class OnboardingStep
{
   public string ImageKey { get; set; } = "";
   public string TextRu { get; set; } = "";
   public string TextEn { get; set; } = "";
}
