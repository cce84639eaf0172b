/*
 * Turns JSON strings and HTTP response bodies into objects, matching property names without regard
 * to case. ReadContentAsString decodes the raw body bytes as Windows-1251, and the async methods
 * wrap it so that failures give default or null.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace beltetro.ellaLin.Helpers;

public static class ResponseParser
{
    /// <summary>
    /// One options instance is shared by every call.
    /// </summary>
    private static JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true // Игнорировать регистр свойств
    };

    public static T? Deserialize<T>(string jsonString, bool throwException = false)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(jsonString, _options);
        }
        catch (Exception)
        {
            // `throw;` keeps the original stack trace, and only callers who opt in see the parse
            // error.
            if (throwException) throw;
            return default;
        }
    }

    public static async Task<T?> DeserializeAsync<T>(HttpResponseMessage responseMessage)
    {
        try
        {
            var jsonString = await ReadContentAsString(responseMessage);
            return Deserialize<T>(jsonString);
        }
        catch (Exception)
        {
            // Ошибки игнорируем, вернем нулл
            return default;
        }
    }

    public static async Task<string?> DeserializeToStringAsync(HttpResponseMessage responseMessage)
    {
        try
        {
            return await ReadContentAsString(responseMessage);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task<string> ReadContentAsString(HttpResponseMessage responseMessage)
    {
        // api возвращает контент с кодировкой win-1251 (cyrillic)
        // для корректной работы с content стоит использовать "responseMessage.Content.ReadAsByteArrayAsync()"
        byte[] bytes = await responseMessage.Content.ReadAsByteArrayAsync();
        // On .NET Core, code page 1251 needs CodePagesEncodingProvider registered first; without
        // it this throws, and the async wrappers return null or default.
        string content = Encoding.GetEncoding(1251).GetString(bytes);
        return content;
    }
}
