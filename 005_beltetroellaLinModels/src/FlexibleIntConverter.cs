/*
 * Reads an int written either as a JSON number or as a numeric string, so "42" gives 42, and
 * always writes a plain number.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class FlexibleIntConverter : JsonConverter<int>
{
   public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
   {
      if (reader.TokenType == JsonTokenType.Number)
      {
         return reader.GetInt32();
      }

      if (reader.TokenType == JsonTokenType.String)
      {
         if (int.TryParse(reader.GetString(), out int value))
            return value;
      }

      // Non-numeric strings, null, booleans and any other token type fail here.
      throw new JsonException();
   }

   public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
   {
      writer.WriteNumberValue(value);
   }
}
