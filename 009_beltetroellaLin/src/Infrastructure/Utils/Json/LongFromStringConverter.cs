/*
 * Reads a nullable long from JSON that may carry it either as a quoted string or as a number.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Utils.Json
{
    public class LongFromStringConverter : JsonConverter<long?>
    {
        public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // строковое значение — парсим
                if (long.TryParse(reader.GetString(), out var number))
                    return number;
            }
            else if (reader.TokenType == JsonTokenType.Number)
            {
                // числовое значение читаем напрямую
                return reader.GetInt64();
            }

            // Unparsable strings, a JSON null and other token kinds give null instead of throwing;
            // a number token outside the long range or with a fraction still throws from GetInt64.
            return null;
        }

        public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value, options);
    }
}
