/*
 * Turns JSON strings and HTTP response bodies into models or text. ReadContentAsString reads the
 * raw body bytes and decodes them with the charset from the Content-Type header, falling back to
 * UTF-8. DeserializeAsync passes that text to Deserialize, which uses one shared case-insensitive
 * options object. Apart from ReadContentAsString, and Deserialize with throwException set, every
 * entry point catches exceptions and returns default or null.
 */
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Helpers;

public static class ResponseParser
{
    /// <summary>
    /// PropertyNameCaseInsensitive lets a JSON "name" bind to a Name property. Every call shares
    /// this one instance.
    /// </summary>
    private static JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Deserialize json string into model
    /// </summary>
    /// <typeparam name="T">Model type</typeparam>
    /// <param name="jsonString">String to convert</param>
    /// <param name="throwException">Don't handle convert exception</param>
    /// <returns>Model Instance</returns>
    public static T? Deserialize<T>(string jsonString, bool throwException = false)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(jsonString, _options);
        }
        catch (Exception)
        {
            // With throwException the original exception is rethrown unchanged. Otherwise a null
            // string, malformed JSON or a type mismatch gives default: null for reference types,
            // the zero value for value types.
            if (throwException) throw;
            return default;
        }
    }

    public static async Task<T?> DeserializeAsync<T>(HttpResponseMessage responseMessage)
    {
        try
        {
            // A failure while reading or decoding the body also lands in the catch below and
            // yields default.
            var jsonString = await ReadContentAsString(responseMessage);

            return Deserialize<T>(jsonString);
        }
        catch (Exception)
        {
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
        // Reading bytes rather than a string lets GetEncodingFromResponse decide the encoding,
        // with its own fallbacks.
        byte[] contentBytes = await responseMessage.Content.ReadAsByteArrayAsync();

        var encoding = GetEncodingFromResponse(responseMessage);

        return encoding.GetString(contentBytes);
    }


    private static Encoding GetEncodingFromResponse(HttpResponseMessage response)
    {
        string? charSet = null;

        try
        {
            // this property may throw if the value is malformed
            charSet = response.Content.Headers.ContentType?.CharSet;
        }
        catch
        {
            // ignore malformed header, fallback to UTF-8
        }

        if (!string.IsNullOrWhiteSpace(charSet))
        {
            // strip quotes that some servers wrongly include: charset="utf-8"
            charSet = charSet.Trim().Trim('"');

            try
            {
                // Encoding.GetEncoding accepts known names such as "utf-8" or "iso-8859-1" and
                // throws for names it does not recognise.
                return Encoding.GetEncoding(charSet);
            }
            catch
            {
                // fallback for broken webapi charsets like:
                // cp949, cp-1252, etc.
                if (charSet.StartsWith("cp", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(charSet[2..], out var codePage))
                {
                    try
                    {
                        return Encoding.GetEncoding(codePage);
                    }
                    catch { }
                }
            }
        }

        // Reached when there is no charset, a blank one, or one that neither lookup accepted.
        return Encoding.UTF8;
    }
}
