/*
 * Encrypts and decrypts the sensitive setting values with DPAPI in CurrentUser scope, so only the
 * same Windows user account can read them back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace beltetro.ellaLin.Core;

/// <summary>
/// DPAPI wrapper for sensitive strings stored in per-user app settings.
/// Backward-compat: any value without the dpapi:v1: prefix is passed through unchanged.
/// </summary>
internal static class SettingsSecretProtector
{
    private const string Prefix = "dpapi:v1:";

    /// <summary>
    /// Built with nameof, so the names follow the settings property names; lookups are
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> SensitiveKeys = new(StringComparer.Ordinal)
    {
        nameof(Properties.Settings.Default.SelectedCode),
        nameof(Properties.Settings.Default.ProxyAuthenticationPassword),
        nameof(Properties.Settings.Default.L2TpPptpPassword)
    };

    internal static bool IsSensitive(string key) => SensitiveKeys.Contains(key);

    internal static string Protect(string plainText)
    {
        // Values that already carry the prefix are returned as they are, so protecting twice does
        // not encrypt twice.
        if (plainText.StartsWith(Prefix, StringComparison.Ordinal))
            return plainText;

        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plainText),
            optionalEntropy: null,
            scope: DataProtectionScope.CurrentUser);

        // Stored as the prefix followed by the Base64 text of the encrypted bytes.
        return Prefix + Convert.ToBase64String(encrypted);
    }

    internal static string Unprotect(string storedValue)
    {
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
            return storedValue;

        try
        {
            var encrypted = Convert.FromBase64String(storedValue[Prefix.Length..]);
            var decrypted = ProtectedData.Unprotect(
                encrypted,
                optionalEntropy: null,
                scope: DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(decrypted);
        }
        catch (CryptographicException)
        {
            // A value that another user encrypted, or a corrupted value, comes back as an empty
            // string instead of an exception.
            return string.Empty;
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}
