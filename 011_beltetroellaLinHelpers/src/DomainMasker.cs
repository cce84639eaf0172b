/*
 * Shortens a domain for display by hiding its middle labels. After an http or https prefix is
 * removed, each label between the first and the last that is longer than three characters becomes
 * its first character, a dash and its last character.
 */
namespace beltetro.ellaLin.Helpers;

public static class DomainMasker
{
    public static string Mask(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return string.Empty;

        var clean = domain.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                          .Replace("http://", "", StringComparison.OrdinalIgnoreCase);

        string[] parts = clean.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
            return clean;

        // Example: "api.mirror-node.example.com" becomes "api.m-e.e-e.com"; "api" and "com" stay
        // because they are the end labels.
        for (int i = 1; i < parts.Length - 1; i++)
        {
            if (parts[i].Length > 3)
                parts[i] = $"{parts[i][0]}-{parts[i][^1]}";
        }

        return string.Join('.', parts);
    }
}
