namespace beltetro.ellaLin.Helpers;

public static class ValidationHelper
{
    /// <summary>
    /// Проверяет, является ли строка корректным email-адресом
    /// </summary>
    /// <param name="input">Строка для проверки</param>
    /// <returns>True если строка является email-адресом, иначе False</returns>
    public static bool IsEmail(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;

        try
        {
            var address = new System.Net.Mail.MailAddress(input);
            return address.Address == input;
        }
        catch { return false; }
    }
}
