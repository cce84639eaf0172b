namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Pages of the website that the program opens.
/// </summary>
public enum WebsiteUrlType
{
   Agreement,
   PrivacyPolicy,
   Faq
}
