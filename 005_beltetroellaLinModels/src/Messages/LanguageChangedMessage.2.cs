/*
 * Carries the selected language code string, fixed at construction.
 */
namespace beltetro.ellaLin.Models.Messages;

public class LanguageChangedMessage(string languageCode)
{
    public string LanguageCode { get; } = languageCode;
}
