/*
 * Plain holder pairing an image key with Russian and English step text.
 */
namespace beltetro.ellaLin.Infrastructure.Models
{
    public class OnboardingStep
    {
        public string ImageKey { get; set; } = "";
        public string TextRu { get; set; } = "";
        public string TextEn { get; set; } = "";
    }
}
