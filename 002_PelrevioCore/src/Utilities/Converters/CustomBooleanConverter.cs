/*
 * Reads booleans leniently from JSON and always writes a JSON true or false.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Utilities.Converters
{
	public class CustomBooleanConverter : JsonConverter<bool>
	{
		public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
		{
			writer.WriteBooleanValue(value);
		}

		public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			switch (reader.TokenType)
			{
				case JsonTokenType.True:
					return true;
				case JsonTokenType.False:
					return false;
				case JsonTokenType.String:
					// bool.TryParse ignores case and surrounding spaces, so " TRUE " is true,
					// while "yes" or "1" throws.
					if (!bool.TryParse(reader.GetString(), out var b))
					{
						throw new JsonException();
					}

					return b;
				case JsonTokenType.Number:
					// Any nonzero number is true: 0 gives false, while 2 or 0.5 gives true.
					return reader.TryGetInt64(out var i) ? Convert.ToBoolean(i) : reader.TryGetDouble(out var d) ? Convert.ToBoolean(d) : false;
				default:
					throw new JsonException();
			}
		}
	}
}
