/*
 * Carries the code of the newly selected interface language.
 */
namespace beltetro.ellaLin.Models.Messages;

public class LanguageChangedMessage
{
    public LanguageChangedMessage(string languageCode)
    {
        LanguageCode = languageCode;
    }

    public string LanguageCode { get; }
}
