/*
 * Carries a changed password together with the page on which it was changed.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class PasswordChangedMessage
{
    public PasswordChangedMessage(string password, PagesEnum page)
    {
        Password = password;
        Page = page;
    }

    public string Password { get; }

    public PagesEnum Page { get; }
}
