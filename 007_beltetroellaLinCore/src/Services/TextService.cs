/*
 * Provides stateless string helpers for display and logging: exception text, truncation, masking,
 * dotted version ordering, and splitting text around a query match into highlighted segments.
 * GetExceptionDisplayMessage uses LimitLength to shorten only the inner exception's message.
 */
using beltetro.ellaLin.Models;

namespace beltetro.ellaLin.Core.Services;

public class TextService
{
    public string GetExceptionDisplayMessage(Exception ex, int maxInnerLength = 200)
    {
        if (ex.InnerException == null)
        {
            return ex.Message;
        }
        
        // Only the direct inner exception is shown; deeper nested exceptions are not walked, and
        // the outer message is never shortened.
        return $"{ex.Message} (Inner: {LimitLength(ex.InnerException.Message, maxInnerLength)})";
    }
    
    public string LimitLength(string text, int maxLength = 500)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        
        // The ellipsis is added after the cut, so 600 characters with the default limit give a
        // 503-character result.
        return text.Length > maxLength ? $"{text[..maxLength]}..." : text;
    }
    
    /// <summary>
    /// Hides a code in the log: only the last four characters stay, so "ABCDEFGH" becomes
    /// "****EFGH"; codes of four characters or fewer are fully starred.
    /// </summary>
    public string MaskCode(string code)
    {
        // Empty input is returned unchanged, while null becomes the literal text "null" for log
        // output.
        if (string.IsNullOrEmpty(code)) return code ?? "null";

        return code.Length <= 4
            ? new string('*', code.Length)
            : new string('*', code.Length - 4) + code[^4..];
    }

    public int CompareVersions(string version1, string version2)
    {
        // A blank version sorts after the other one; if both are blank, this first check wins and
        // 1 is returned.
        if (string.IsNullOrWhiteSpace(version1)) return 1;
        if (string.IsNullOrWhiteSpace(version2)) return -1;
        
        // int.Parse throws FormatException on any part that is not a whole number.
        var parts1 = version1.Split('.').Select(int.Parse).ToArray();
        var parts2 = version2.Split('.').Select(int.Parse).ToArray();
        var maxLength = Math.Max(parts1.Length, parts2.Length);
        
        for (var i = 0; i < maxLength; i++)
        {
            // Missing parts count as 0, so "1.2" equals "1.2.0", while "1.2" against "1.10"
            // compares 2 with 10 and returns -1.
            var part1 = i < parts1.Length ? parts1[i] : 0;
            var part2 = i < parts2.Length ? parts2[i] : 0;
            
            if (part1 != part2)
                return part1.CompareTo(part2);
        }
        
        return 0;
    }

    public List<TextSegment> GetHighlightedSegments(string fullText, string query)
    {
        var segments = new List<TextSegment>();

        if (string.IsNullOrEmpty(fullText)) return segments;

        if (string.IsNullOrEmpty(query))
        {
            segments.Add(new TextSegment { Text = fullText, IsHighlighted = false });
            return segments;
        }

        // Only the first match is highlighted, and it keeps the casing of fullText; for example
        // "Hello World" with "wor" yields "Hello ", highlighted "Wor", then "ld".
        var index = fullText.IndexOf(query, StringComparison.OrdinalIgnoreCase);

        if (index < 0)
        {
            segments.Add(new TextSegment { Text = fullText, IsHighlighted = false });
            return segments;
        }

        if (index > 0)
        {
            segments.Add(new TextSegment
            {
                Text = fullText.Substring(0, index),
                IsHighlighted = false
            });
        }

        segments.Add(new TextSegment
        {
            Text = fullText.Substring(index, query.Length),
            IsHighlighted = true
        });

        var remaining = index + query.Length;
        if (remaining < fullText.Length)
        {
            segments.Add(new TextSegment
            {
                Text = fullText.Substring(remaining),
                IsHighlighted = false
            });
        }

        return segments;
    }
}
