/*
 * Checks user-entered text: e-mail addresses, IP addresses or host names, and port numbers. It
 * also picks a DNS server, using a fallback when the configured value is unusable. Blank input
 * fails every check, and each failure is returned as false rather than thrown.
 */
namespace beltetro.ellaLin.Helpers;

using System.Net;
using System.Net.Mail;

/// <summary>
/// Contains all possible methods to validate anything
/// </summary>
public static class ValidationHelper
{
    /// <summary>
    /// Validates email address if it compliant with RFC2822 standard (from some specification)
    /// Uses MailAddress class to validate
    /// </summary>
    /// <param name="input">Email address string</param>
    /// <returns>true if email is valid, otherwise false</returns>
    public static bool IsEmail(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return false;

        try
        {
            var mailAddress = new MailAddress(input);

            return mailAddress.Address == input;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsValidIpOrHostname(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        if (IPAddress.TryParse(input, out var ip))
        {
            // IPAddress.TryParse also accepts short IPv4 forms such as "10.1" or "167772161", so
            // IPv4 must have four dotted parts. Any IPv6 address that parses passes.
            return ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                   || input.Split('.').Length == 4;
        }

        if (Uri.CheckHostName(input) != UriHostNameType.Dns)
            return false;

        // Single-label names such as "localhost" are rejected.
        if (!input.Contains('.'))
            return false;

        // Rejects dotted numeric text that IPAddress refused, such as an address with an
        // out-of-range part, so it is not mistaken for a host name.
        if (IsOnlyDigitsAndDots(input))
            return false;

        if (IsOnlyDigits(input))
            return false;

        return true;
    }

    public static bool IsValidPort(string? input)
    {
        // NumberStyles.None refuses signs, whitespace and group separators, so " 80" and "+80"
        // fail. ushort caps the value at 65535 and zero is excluded, which leaves 1–65535.
        return !string.IsNullOrWhiteSpace(input)
               && ushort.TryParse(input, System.Globalization.NumberStyles.None,
                    System.Globalization.NumberFormatInfo.InvariantInfo, out var result)
               && result > 0;
    }

    /// <summary>
    /// Returns fallback unless configuredDns passes IsValidIpOrHostname; a passing value is
    /// returned trimmed.
    /// </summary>
    public static string GetEffectiveDnsServer(string? configuredDns, string fallback = "1.1.1.1")
    {
        if (!IsValidIpOrHostname(configuredDns))
            return fallback;

        return configuredDns!.Trim();
    }

    private static bool IsOnlyDigitsAndDots(string input)
    {
        foreach (var ch in input)
        {
            if (ch != '.' && !char.IsDigit(ch))
                return false;
        }

        return true;
    }

    private static bool IsOnlyDigits(string input)
    {
        foreach (var ch in input)
        {
            if (!char.IsDigit(ch))
                return false;
        }

        return true;
    }
}
