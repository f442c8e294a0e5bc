/*
 * Reads a JSON number or string into a C# string, turning whole-number tokens into their decimal
 * text, and writes strings back as JSON strings.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PassMan.Client
{
    public class LongToStringJsonConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // String tokens pass through unchanged; every other token must parse as a 64-bit
            // integer.
            if (reader.TokenType != JsonTokenType.Number && type == typeof(string))
                return reader.GetString();

            // Tokens split across buffer segments are copied into one contiguous array before
            // parsing.
            ReadOnlySpan<byte> tokenBytes = reader.HasValueSequence
                    ? reader.ValueSequence.ToArray()
                    : reader.ValueSpan;

            // The whole token must be consumed, so 12.5 stops after 12 and is rejected.
            if (Utf8Parser.TryParse(tokenBytes, out long v, out var bytesConsumed) && tokenBytes.Length == bytesConsumed)
                return v.ToString();

            var inputString = System.Text.Encoding.UTF8.GetString(tokenBytes.ToArray());
            throw new InvalidOperationException($"'{inputString}' is not a correct expected value!")
            {
                Source = nameof(LongToStringJsonConverter)
            };
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
