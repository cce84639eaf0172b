/*
 * System.Text.Json converters that read an integer whether the JSON holds it as a number or as a
 * quoted numeric string. They always write the value back as a plain number, so a value read from
 * "42" is written as 42.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class FlexibleIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string that fails to parse drops to the throwing arm, as does any other token such as
        // null or a boolean. Both "42" and 42 read as 42.
        return reader.TokenType switch
        {
            JsonTokenType.String when int.TryParse(reader.GetString(), out int value) => value,
            JsonTokenType.Number => reader.GetInt32(),
            _ => throw new JsonException()
        };
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}

public class FlexibleLongConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Same branches as the int reader, with the wider long range.
        return reader.TokenType switch
        {
            JsonTokenType.String when long.TryParse(reader.GetString(), out long value) => value,
            JsonTokenType.Number => reader.GetInt64(),
            _ => throw new JsonException()
        };
    }

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}
