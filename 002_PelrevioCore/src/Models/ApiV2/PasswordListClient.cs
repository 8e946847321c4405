/*
 * Describes a client in a password list: its id and name, an ad string, and azure and frequency as
 * integers, each mapped to its lowercase JSON key.
 */
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models.ApiV2;

public class PasswordListClient
{
	[JsonPropertyName("id")]
	public long id { get; set; }

	[JsonPropertyName("name")]
	public string name { get; set; }

	[JsonPropertyName("ad")]
	public string ad { get; set; }

	[JsonPropertyName("azure")]
	public int azure { get; set; }

	[JsonPropertyName("frequency")]
	public int frequency { get; set; }
}
