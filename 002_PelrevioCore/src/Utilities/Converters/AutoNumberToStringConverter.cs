/*
 * Lets a string property accept any JSON value: numbers and other tokens are read as their text,
 * and the value is always written back as a JSON string.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Utilities.Converters
{
    public class AutoNumberToStringConverter : JsonConverter<object>
    {
        /// <summary>
        /// Applies only when the target type is string, even though the converter is declared for
        /// object.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(string) == typeToConvert;
        }

        public override object Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Integers within Int64 keep their digits, so 42 gives "42"; fractions or larger
                // numbers go through double with the invariant culture, so 1.5 gives "1.5".
                if (!reader.TryGetInt64(out long l))
                {
                    return reader.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                return l.ToString();
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                return reader.GetString();
            }
            using (JsonDocument document = JsonDocument.ParseValue(ref reader))
            {
                JsonElement root = document.RootElement;

                // Clone to avoid use-after-dispose just in case.
                root = root.Clone();
                return root.ToString();
            }
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
