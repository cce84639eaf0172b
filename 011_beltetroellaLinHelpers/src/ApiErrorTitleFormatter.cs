using System;

namespace beltetro.ellaLin.Helpers;

/// <summary>
/// strips scheme/host/query from a full
/// API URL so an error title only contains the short endpoint path. Keeps meessages readable and avoids
/// leaking the API host (the app chooses an API domain dynamically)
/// </summary>
public static class ApiErrorTitleFormatter
{
    public static string ExtractPath(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint))
            return string.Empty;

        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return uri.AbsolutePath;

        // Relative input keeps everything before the first '?' or '#'.
        var queryStart = endpoint.IndexOfAny(['?', '#']);
        return queryStart >= 0 ? endpoint[..queryStart] : endpoint;
    }

    public static string WithEndpoint(string title, string endpoint)
    {
        var path = ExtractPath(endpoint);
        // A null or empty endpoint returns the title alone, with a null title becoming empty.
        if (string.IsNullOrEmpty(path))
            return title ?? string.Empty;

        if (string.IsNullOrWhiteSpace(title))
            return path;

        // avoid double-decoration if the caller already included a path
        if (title.Contains(" ("))
            return title;

        return title + " (" + path + ")";
    }
}
