/*
 * Reads a nullable long that may arrive as a quoted string or a bare number and yields null for
 * anything else; writing uses default serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Utils.Json;

public class LongFromStringConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            // "42" becomes 42, while non-numeric or empty text falls through to null instead of
            // throwing.
            if (long.TryParse(reader.GetString(), out var val))
                return val;
        }
        else if (reader.TokenType == JsonTokenType.Number)
        {
            // A fractional number or one outside long range makes GetInt64 throw.
            return reader.GetInt64();
        }

        // Other tokens, such as JSON null or booleans, map to null.
        return null;
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        JsonSerializer.Serialize(writer, value, options);
    }
}
