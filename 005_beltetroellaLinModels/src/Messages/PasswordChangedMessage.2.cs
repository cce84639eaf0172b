/*
 * Carries a password string and the page it is associated with.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class PasswordChangedMessage(string password, PagesEnum page)
{
    public string Password { get; } = password;
    public PagesEnum Page { get; } = page;
}
