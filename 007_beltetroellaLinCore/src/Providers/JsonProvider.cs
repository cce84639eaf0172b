using System;
using System.Text.Json;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Wraps System.Text.Json so callers get a default instead of an exception for bad input.
/// </summary>
public class JsonProvider
{
    /// <summary>
    /// Deserializes a JSON string to a specified type, returning the default value if the JSON is null, empty or invalid.
    /// </summary>
    /// <param name="json">The JSON string to deserialize.</param>
    /// <typeparam name="TValue">The type to deserialize the JSON string to.</typeparam>
    /// <returns>The deserialized instance, or the default value if the JSON string is null, empty or cannot be deserialized.</returns>
    public TValue? DeserializeOrDefault<TValue>(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return default;

        try
        {
            return JsonSerializer.Deserialize<TValue>(json);
        }
        catch (Exception)
        {
            return default;
        }
    }
}
