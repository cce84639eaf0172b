namespace beltetro.ellaLin.Helpers;

/// <summary>
/// The first and last labels are never masked, so the leading subdomain and the TLD stay readable.
/// </summary>
public static class DomainMasker
{
    /// <summary>
    /// Маскирует домен, сохраняя первую и последнюю буквы средних частей длиннее трёх символов
    /// (первая часть и TLD — последняя часть после точки — не изменяются).
    /// </summary>
    /// <param name="domain">Домен. Например: "mail.google.com"</param>
    /// <returns>Замаскированный домен. Например: "mail.g-e.com"</returns>
    public static string Mask(string domain)
    {
        // Whitespace or null returns empty, not the input.
        if (string.IsNullOrWhiteSpace(domain))
            return string.Empty;

        // Удаляем протоколы (http://, https://), если они есть, для чистоты обработки
        string cleanDomain = domain.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
                                   .Replace("http://", "", StringComparison.OrdinalIgnoreCase);

        // Empty labels from ".." or a trailing dot are dropped, so "a..b.com" joins back as
        // "a.b.com".
        string[] parts = cleanDomain.Split('.', StringSplitOptions.RemoveEmptyEntries);

        // Если в домене только одна часть или нет частей (например "localhost"), возвращаем как есть
        if (parts.Length <= 1)
            return cleanDomain;

        // Идем с 1-го индекса (пропускаем 0-е слово) до предпоследнего включительно
        for (int i = 1; i < parts.Length - 1; i++)
        {
            // Слова длиной 3 и меньше маскировать не следует (длины меньше 4)
            if (parts[i].Length > 3)
            {
                // The length of the label is not kept, so "google" and "gle" both turn into "g-e".
                parts[i] = $"{parts[i][0]}-{parts[i][^1]}";
            }
        }

        // Соединяем части обратно в строку
        return string.Join('.', parts);
    }
}
